using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigatePage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the NavigateViewModel.
        /// </summary>
        public NavigatePage()
        {
            InitializeComponent();
        }
    }
}
