/*
 * A popup page whose content and behavior come entirely from its compiled XAML; the code only
 * loads it.
 */
using AsyncAwaitBestPractices.MVVM;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.Views.Pages
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class ProjectHierarchyItemDetailsPage : PopupPage
	{
		public ProjectHierarchyItemDetailsPage ()
		{
			InitializeComponent ();
		}
	}
}
