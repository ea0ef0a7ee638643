/*
 * Code-behind for a Rg.Plugins popup page whose layout is compiled from XAML.
 */
namespace Galsanex.Views.Pages {
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;


[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ManualCoordinatePage : PopupPage {
    /// <summary>
    /// InitializeComponent creates the controls declared in the page's XAML markup.
    /// </summary>
    public ManualCoordinatePage() { this.InitializeComponent(); }
}
}
