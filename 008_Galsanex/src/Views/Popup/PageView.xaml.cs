/*
 * XAML-compiled content view whose constructor only loads its XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Popup
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PageView : ContentView
	{
		public PageView()
		{
			InitializeComponent();
		}
	}
}
