using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    /// <summary>
    /// A button that lets the user add new data to a workspace
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkspaceAddDataButton : ContentView
    {
        public WorkspaceAddDataButton()
        {
            // Builds the compiled XAML; its bindings expect a WorkspaceHostViewModel binding
            // context.
            InitializeComponent();
        }
    }
}
