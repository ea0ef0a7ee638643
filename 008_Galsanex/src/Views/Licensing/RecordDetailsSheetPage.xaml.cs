using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galsanex.Views.Pages;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecordDetailsSheetPage : SheetPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the RecordDetailsSheetViewModel.
        /// </summary>
        public RecordDetailsSheetPage()
        {
            InitializeComponent();
        }
    }
}
