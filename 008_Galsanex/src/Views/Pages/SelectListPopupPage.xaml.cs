/*
 * Code-behind for a sheet page that, each time it appears, adds a footer spacer to ItemsList sized
 * to the iOS bottom safe-area inset so the list can scroll past that inset.
 */
using System.Collections.Immutable;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;
using GalaSoft.MvvmLight.Command;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Galsanex.Properties;
using System.Reactive.Linq;

using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;

namespace Galsanex.Views.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectListPopupPage : SheetPage
	{
		public SelectListPopupPage()
		{
			InitializeComponent();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			var iOSSafeArea = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
			// With a zero bottom inset the footer is left untouched, so a spacer set on an earlier
			// appearance stays until a nonzero inset replaces it.
			if (iOSSafeArea.Bottom > 0) {
				ItemsList.Footer = new BoxView { HeightRequest = iOSSafeArea.Bottom };
			}
		}
	}
}
