/*
 * Code-behind for a reusable view whose layout lives in build-compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Configuration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigurationsListPage : ContentView
    {
        public ConfigurationsListPage()
        {
            // Creates the XAML-declared controls, which are unset until this runs.
            InitializeComponent();
        }
    }
}
