/*
 * A popup page built from its XAML that ignores the back button, so it cannot be dismissed that
 * way.
 */
using Mvvm.Core.ViewModel;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ProgressPage : PopupPage
	{
		public ProgressPage ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Returning true marks the back press as handled, so the popup stays open.
		/// </summary>
		protected override bool OnBackButtonPressed()
			=>
			// Disable closing with back button
			true;
	}
}
