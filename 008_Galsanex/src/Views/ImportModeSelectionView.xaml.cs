/*
 * Code-behind for a XAML-compiled content view that adds no logic of its own.
 */
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ImportModeSelectionView : ContentView
	{
		public ImportModeSelectionView ()
		{
			// Builds the controls declared in the compiled XAML.
			InitializeComponent ();
		}
	}
}
