using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditTemplateDetailsPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the EditTemplateDetailsViewModel.
        /// </summary>
        public EditTemplateDetailsPage()
        {
            InitializeComponent();
        }
    }
}
