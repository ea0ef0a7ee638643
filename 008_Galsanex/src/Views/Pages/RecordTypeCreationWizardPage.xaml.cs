/*
 * A Rg.Plugins.Popup page whose content comes entirely from its compiled XAML.
 */
using Rg.Plugins.Popup.Pages;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecordTypeCreationWizardPage : PopupPage
    {
        public RecordTypeCreationWizardPage()
        {
            // Builds the XAML-declared controls; without this call the popup has no content.
            InitializeComponent();
        }
    }
}
