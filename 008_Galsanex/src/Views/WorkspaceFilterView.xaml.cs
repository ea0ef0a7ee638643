/*
 * Code-behind for a Xamarin.Forms content view whose layout comes from XAML compiled at build
 * time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galsanex.ViewModel.Workspaces;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkspaceFilterView : ContentView
    {
        public WorkspaceFilterView()
        {
            // Builds the XAML-declared child elements, which don't exist until this call runs.
            InitializeComponent();
        }
    }
}
