using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResetPasswordPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the ResetPasswordViewModel.
        /// </summary>
        public ResetPasswordPage()
        {
            InitializeComponent();
        }
    }
}
