using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
	/// <summary>
	/// The import's coordinate system preview on mobile: its caption (system and feature count), the mismatch hint,
	/// and the choices; the preview map is not drawn here.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ImportPreviewPage : ContentPage
	{
		public ImportPreviewPage()
		{
			InitializeComponent();
		}
	}
}
