using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Map
{
	/// <summary>
	/// The map's measure tool on mobile: its tools, its readout and its commands.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MeasureView : ContentView
	{
		public MeasureView()
		{
			InitializeComponent();
		}
	}
}
