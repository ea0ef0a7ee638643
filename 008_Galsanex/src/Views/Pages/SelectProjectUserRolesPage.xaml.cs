/*
 * Code-behind for a popup page whose constructor only builds its XAML-defined content.
 */
using AsyncAwaitBestPractices.MVVM;
using Rg.Plugins.Popup.Pages;
using Galsanex.ViewModel;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectProjectUserRolesPage : PopupPage
    {
		public SelectProjectUserRolesPage()
		{
			// Loads the compiled XAML for this page; named elements stay unset until this call
			// runs.
			InitializeComponent();
        }
	}
}
