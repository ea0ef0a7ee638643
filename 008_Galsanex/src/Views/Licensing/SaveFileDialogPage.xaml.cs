using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SaveFileDialogPage : PopupPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the SaveFileDialogViewModel.
        /// </summary>
        public SaveFileDialogPage()
        {
            InitializeComponent();
        }
    }
}
