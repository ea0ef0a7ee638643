/*
 * Defines a popup page from the Rg.Plugins.Popup library, with its layout in XAML compiled at
 * build time.
 */
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecordTypeSelectorPage : PopupPage
    {
        public RecordTypeSelectorPage()
        {
            // Builds the controls declared in the page's XAML markup.
            InitializeComponent();
        }
    }
}
