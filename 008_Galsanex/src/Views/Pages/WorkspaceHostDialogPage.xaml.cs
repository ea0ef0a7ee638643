/*
 * Popup dialog page whose layout is declared in build-time compiled XAML, with no logic beyond
 * loading it.
 */
using Xamarin.Forms.Xaml;
using Galsanex.ViewModel.Workspaces;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Rg.Plugins.Popup.Pages;
using Galsanex.Views.Map;
using Galsanex.Model;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkspaceHostDialogPage : PopupPage
    {
        public WorkspaceHostDialogPage()
        {
            // Builds the XAML-declared content; without this call the popup has no visual tree.
            InitializeComponent();
        }
    }
}
