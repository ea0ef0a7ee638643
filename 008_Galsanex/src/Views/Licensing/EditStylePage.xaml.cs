using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditStylePage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the EditStyleViewModel.
        /// </summary>
        public EditStylePage()
        {
            InitializeComponent();
        }
    }
}
