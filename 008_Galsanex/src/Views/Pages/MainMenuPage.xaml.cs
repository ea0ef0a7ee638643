/*
 * Xamarin.Forms page whose compiled XAML layout is built in its constructor, exposing its
 * BindingContext as a typed MainMenuViewModel.
 */
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainMenuPage : ContentPage
    {
        public MainMenuPage()
        {
            InitializeComponent();
        }

        public MainMenuViewModel ViewModel
        {
            // Yields null, not an exception, when BindingContext is unset or holds another type.
            get { return BindingContext as MainMenuViewModel; }
            set { BindingContext = value; }
        }
    }
}
