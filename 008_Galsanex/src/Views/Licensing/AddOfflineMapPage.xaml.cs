using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddOfflineMapPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the AddOfflineMapViewModel.
        /// </summary>
        public AddOfflineMapPage()
        {
            InitializeComponent();
        }
    }
}
