/*
 * Code-behind for a popup page built on the Rg.Plugins.Popup base page, with no logic of its own.
 */
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views 
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LicenseAssignmentDetailsPage : Rg.Plugins.Popup.Pages.PopupPage
	{
		public LicenseAssignmentDetailsPage ()
		{
			// Builds the controls declared in the compiled XAML.
			InitializeComponent ();
		}
	}
}
