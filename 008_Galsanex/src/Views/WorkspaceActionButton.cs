using Xamarin.Forms;

namespace Galsanex.Views
{
    /// <summary>
    /// The add-data button of a workspace list, bound to the workspace host (Host) rather than to the
    /// list's own binding context.
    /// </summary>
    public class WorkspaceActionButton : ContentView
    {
        public static readonly BindableProperty HostProperty = BindableProperty.Create(nameof(Host), typeof(object), typeof(WorkspaceActionButton),
            propertyChanged: (b, o, n) => ((WorkspaceActionButton)b).Content.BindingContext = n);

        public WorkspaceActionButton()
        {
            Content = new WorkspaceAddDataButton();
        }

        public object Host
        {
            get => GetValue(HostProperty);
            set => SetValue(HostProperty, value);
        }
    }
}
