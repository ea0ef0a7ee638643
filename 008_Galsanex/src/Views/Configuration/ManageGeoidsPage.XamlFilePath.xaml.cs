#nullable enable
using GARRINIX.IO;
using Galsanex.ViewModels.Configuration;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Configuration
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	[XamlFilePath("Views\\Configuration\\ManageGeoidsPage.xaml")]
	public partial class ManageGeoidsPage : ContentPage
	{
	}
}
