/*
 * Code-behind for a popup page whose controls come from compiled XAML.
 */
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewDatabaseSetupPage : PopupPage
    {
        public NewDatabaseSetupPage()
        {
            // Builds the controls declared in the page's XAML.
            InitializeComponent();
        }
    }
}
