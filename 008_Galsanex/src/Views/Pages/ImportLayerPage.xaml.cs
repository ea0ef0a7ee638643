/*
 * Code-behind for a popup page from Rg.Plugins.Popup, shown over other content, with its layout
 * declared in compiled XAML.
 */
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Rg.Plugins.Popup.Pages;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImportLayerPage : PopupPage
    {
        public ImportLayerPage()
        {
            // Creates the popup's XAML-declared controls before any of them can be used.
            InitializeComponent();
        }
    }
}
