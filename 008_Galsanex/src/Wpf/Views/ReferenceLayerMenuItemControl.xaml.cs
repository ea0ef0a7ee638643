/*
 * Opens a popup from a button and keeps it open until a menu item is clicked or a mouse press
 * lands outside it. While the popup is open, it holds mouse capture and the main window's preview
 * mouse-down is watched. An outside press is marked handled and closes the popup, and HidePopup
 * undoes the capture and the subscription before closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Galsanex.Wpf.Views;

public partial class ReferenceLayerMenuItemControl : UserControl {

  private Popup _popup = null!;

  public ReferenceLayerMenuItemControl() {
    InitializeComponent();
  }

  private void OnPopupLoaded(object sender, RoutedEventArgs e) {
    _popup = (Popup)sender;
  }

  private void OnContextMenuItemClick(object sender, RoutedEventArgs e) {
    HidePopup();
  }

  private void OnContextMenuButtonClick(object sender, RoutedEventArgs e) {
    ShowPopup();
  }

  private void ShowPopup() {
    _popup.IsOpen = true;
    _popup.CaptureMouse();
    MainWindow.Main.PreviewMouseDown += OnPreviewMouseDownAfterPopup;
  }

  private void OnPreviewMouseDownAfterPopup(object sender, MouseButtonEventArgs e) {
    if (_popup.IsMouseOver) {
      return;
    }

    //absorb it
    e.Handled = true;

    //end the popup.isOpen mode
    HidePopup();
  }

  private void HidePopup() {
    _popup.ReleaseMouseCapture();
    MainWindow.Main.PreviewMouseDown -= OnPreviewMouseDownAfterPopup;
    _popup.IsOpen = false;
  }
}
