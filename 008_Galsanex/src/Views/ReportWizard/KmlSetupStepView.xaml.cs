/*
 * Code-behind for a content view whose layout is declared in build-compiled XAML.
 */
using Galsanex.ViewModel.ReportWizard;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.ReportWizard
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class KmlSetupStepView : ContentView
	{
		public KmlSetupStepView ()
		{
			// Creates the XAML-declared controls, so it must run before anything touches them.
			InitializeComponent ();
		}
	}
}
