/*
 * Popup page built on Rg.Plugins.Popup whose layout comes entirely from its XAML, compiled at
 * build time.
 */
using Rg.Plugins.Popup.Pages;
using Galsanex.ViewModel.Filtering;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class SaveFilterPage : PopupPage {
    public SaveFilterPage() {
      // Creates the XAML-declared controls, so nothing on the page exists before this runs.
      InitializeComponent();
    }
  }
}
