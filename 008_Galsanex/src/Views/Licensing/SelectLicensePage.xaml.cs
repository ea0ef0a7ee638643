/*
 * Code-behind for an Rg.Plugins.Popup page whose layout comes from XAML compiled at build time.
 */
using Rg.Plugins.Popup.Pages;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectLicensePage : PopupPage
    {
        public SelectLicensePage()
        {
            // Builds the controls declared in XAML, so they exist only after this call.
            InitializeComponent();
        }
    }
}
