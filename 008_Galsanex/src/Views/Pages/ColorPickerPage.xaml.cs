/*
 * Popup page backed by build-time-compiled XAML; constructing it only loads that markup, adding no
 * logic.
 */
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ColorPickerPage : Rg.Plugins.Popup.Pages.PopupPage
  {
    public ColorPickerPage()
    {
      InitializeComponent();
    }
  }
}
