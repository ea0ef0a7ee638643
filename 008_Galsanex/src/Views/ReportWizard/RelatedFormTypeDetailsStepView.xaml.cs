using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.ReportWizard
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RelatedFormTypeDetailsStepView : ContentView
    {
        /// <summary>
        /// The owner assigns the RelatedRecordTypeDetailsStep as binding context.
        /// </summary>
        public RelatedFormTypeDetailsStepView()
        {
            InitializeComponent();
        }
    }
}
