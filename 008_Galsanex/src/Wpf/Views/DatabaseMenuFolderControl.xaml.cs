/*
 * Opens a popup menu for a folder entry when its menu button is clicked, and closes it when a menu
 * item is chosen or a mouse button is pressed outside it. While the popup is open, it holds mouse
 * capture, and a preview handler on the main window watches for presses outside it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for DatabaseMenuFolderControl.xaml
    /// </summary>
    public partial class DatabaseMenuFolderControl : UserControl
    {
        /// <summary>
        /// Set by OnPopupLoaded, so it is null until the popup has loaded; showing or hiding before
        /// then would fail.
        /// </summary>
        private Popup _popup;

        public DatabaseMenuFolderControl()
        {
            InitializeComponent();
        }

        private void OnPopupLoaded(object sender, RoutedEventArgs e)
        {
            this._popup = (Popup) sender;
        }

        private void OnContextMenuItemClick(object sender, RoutedEventArgs e)
        {
            this.HidePopup();
        }

        private void OnContextMenuButtonClick(object sender, RoutedEventArgs e)
        {
            this.ShowPopup();
        }

        private void ShowPopup()
        {
            this._popup.IsOpen = true;
            this._popup.CaptureMouse();
            // Subscribing here and unsubscribing in HidePopup keeps the outside-press check active
            // only while the menu is open.
            MainWindow.Main.PreviewMouseDown += OnPreviewMouseDownAfterPopup;
        }

        private void OnPreviewMouseDownAfterPopup(object sender, MouseButtonEventArgs e)
        {
            if (this._popup.IsMouseOver)
            {
                return;
            }

            // Marking the press handled stops it from reaching whatever lies under the pointer, so
            // a press outside the menu only closes it.
            e.Handled = true;
            HidePopup();
        }

        private void HidePopup()
        {
            this._popup.ReleaseMouseCapture();
            MainWindow.Main.PreviewMouseDown -= OnPreviewMouseDownAfterPopup;
            this._popup.IsOpen = false;
        }
    }
}
