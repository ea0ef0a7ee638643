using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.ReportWizard
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CsvSetupStepView : ContentView
	{
		/// <summary>
		/// Expects a CsvSetupStep as BindingContext, matching the x:DataType in the XAML.
		/// </summary>
		public CsvSetupStepView()
		{
			InitializeComponent();
		}
	}
}
