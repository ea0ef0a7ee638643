/*
 * Code-behind for a content view; its whole layout comes from compiled XAML.
 */
using Galsanex.ViewModel.ReportWizard;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.ReportWizard
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RecordDetailsStepView : ContentView
	{
		public RecordDetailsStepView ()
		{
			// Loads the controls declared in the XAML; they do not exist until this returns.
			InitializeComponent ();
		}
	}
}
