using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewSubsectionTabPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the NewSubsectionTabViewModel.
        /// </summary>
        public NewSubsectionTabPage()
        {
            InitializeComponent();
        }
    }
}
