using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Galsanex.Common;
using Galsanex.Controllers;
using Galsanex.Common.Controllers;
using Galsanex.Common.Logging;
using Galsanex.Common.Models;
using Galsanex.Commands;

namespace Galsanex.Views.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ImportPage : ContentPage
	{
		public ImportPage()
		{
			// Builds the page from its XAML; named controls stay null until this runs.
			InitializeComponent();
		}
	}
}
