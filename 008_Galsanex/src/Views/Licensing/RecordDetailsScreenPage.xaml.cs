using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecordDetailsScreenPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the RecordDetailsScreenViewModel.
        /// </summary>
        public RecordDetailsScreenPage()
        {
            InitializeComponent();
        }
    }
}
