/*
 * Code-behind for a Xamarin.Forms view whose constructor only builds the layout declared in its
 * XAML.
 */
using Galsanex.ViewModel.ReportWizard;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.ReportWizard
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class StartReportWizardStepView : ContentView
	{
		public StartReportWizardStepView()
		{
			// Creates the XAML-declared controls; code added below must come after this call.
			InitializeComponent();
		}
	}
}
