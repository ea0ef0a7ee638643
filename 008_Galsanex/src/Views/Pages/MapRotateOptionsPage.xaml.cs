namespace Galsanex.Views.Pages {
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MapRotateOptionsPage : PopupPage { public MapRotateOptionsPage() { this.InitializeComponent(); } }
}
