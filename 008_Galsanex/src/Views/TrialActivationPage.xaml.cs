/*
 * Code-behind for a popup page whose constructor only loads the layout defined in its compiled
 * XAML.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Galsanex.ViewModel;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrialActivationPage : PopupPage
    {
        public TrialActivationPage()
        {
            InitializeComponent();
        }
    }
}
