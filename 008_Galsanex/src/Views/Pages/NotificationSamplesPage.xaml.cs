/*
 * Code-behind for a Xamarin.Forms page whose XAML is compiled; its constructor only loads that
 * markup.
 */
using Galsanex.ViewModel;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationSamplesPage : ContentPage
    {
        public NotificationSamplesPage()
        {
            // Builds the XAML-declared controls; named elements are null until this call returns.
            InitializeComponent();
        }
    }
}
