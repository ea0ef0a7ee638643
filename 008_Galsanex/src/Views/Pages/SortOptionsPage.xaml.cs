/*
 * Code-behind for a SheetPage whose XAML is compiled at build time.
 */
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SortOptionsPage : SheetPage
	{
		/// <summary>
		/// InitializeComponent builds the controls declared in the page's XAML.
		/// </summary>
		public SortOptionsPage() => InitializeComponent();
	}
}
