/*
 * Xamarin.Forms view code-behind whose layout comes entirely from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.ReportWizard
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SavedReportsStepView : ContentView
    {
        public SavedReportsStepView()
        {
            // Loads the XAML-declared content into this view.
            InitializeComponent();
        }
    }
}
