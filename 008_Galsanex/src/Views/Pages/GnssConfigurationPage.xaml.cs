/*
 * Popup page whose constructor only loads its compiled XAML layout; everything else comes from the
 * PopupPage base.
 */
using Microsoft.AppCenter.Crashes;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GnssConfigurationPage : PopupPage
    {
        public GnssConfigurationPage()
        {
            // Builds the XAML-declared controls; named elements are null until this runs.
            InitializeComponent();
        }        
    }
}
