using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditTraitScreenPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the EditTraitScreenViewModel.
        /// </summary>
        public EditTraitScreenPage()
        {
            InitializeComponent();
        }
    }
}
