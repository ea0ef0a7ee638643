/*
 * Code-behind for a popup page whose constructor only loads its compiled XAML layout.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galsanex.Model;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectDevicePage : PopupPage
    {
        public SelectDevicePage()
        {
            // Builds the controls declared in XAML; named elements stay unset until this runs.
            InitializeComponent();
        }
    }
}
