/*
 * Code-behind for a content view whose layout comes entirely from its compiled XAML.
 */
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ProgressView : ContentView
	{
		public ProgressView()
		{
			InitializeComponent();
		}
	}
}
