using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Galsanex.Views.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ImportPage : ContentPage
	{
		public ImportPage()
		{
			// Builds the page from its XAML; named controls stay null until this runs.
			InitializeComponent();
			// Each source shows as its card, whose tap selects it (LoadDataTemplate).
			SourcesView.ItemTemplate = new DataTemplate(LoadDataTemplate);
		}
	}
}
