/*
 * Code-behind for a Rg.Plugins.Popup page; its constructor only loads the page's XAML layout,
 * which is compiled at build time.
 */
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class CaptureSetupPage : Rg.Plugins.Popup.Pages.PopupPage
  {
    public CaptureSetupPage()
    {
      InitializeComponent();
    }
  }
}
