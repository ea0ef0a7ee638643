/*
 * Code-behind for a popup page whose constructor only loads its compiled XAML layout.
 */
using Rg.Plugins.Popup.Pages;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsMenuPage : PopupPage
    {
        public SettingsMenuPage()
        {
            // Builds the XAML-defined visual tree.
            InitializeComponent();
        }
    }
}
