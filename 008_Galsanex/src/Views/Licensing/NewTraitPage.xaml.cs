using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewTraitPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the NewTraitViewModel.
        /// </summary>
        public NewTraitPage()
        {
            InitializeComponent();
        }
    }
}
