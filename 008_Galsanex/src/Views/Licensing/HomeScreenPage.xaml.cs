using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the HomeScreenViewModel.
        /// </summary>
        public HomeScreenPage()
        {
            InitializeComponent();
        }
    }
}
