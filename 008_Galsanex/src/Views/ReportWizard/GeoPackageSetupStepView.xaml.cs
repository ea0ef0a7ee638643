/*
 * Code-behind for a content view whose layout comes from XAML compiled at build time.
 */
using Galsanex.ViewModel.ReportWizard;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.ReportWizard
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GeoPackageSetupStepView : ContentView
	{
		public GeoPackageSetupStepView ()
		{
			// Builds the controls declared in the XAML; nothing declared there exists before this
			// runs.
			InitializeComponent ();
		}
	}
}
