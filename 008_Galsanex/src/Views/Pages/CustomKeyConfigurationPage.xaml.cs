/*
 * Rg.Plugins.Popup page whose whole behaviour lies in its compiled XAML; the constructor just
 * loads that layout.
 */
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class CustomKeyConfigurationPage : Rg.Plugins.Popup.Pages.PopupPage
  {
    public CustomKeyConfigurationPage()
    {
      InitializeComponent();
    }
  }
}
