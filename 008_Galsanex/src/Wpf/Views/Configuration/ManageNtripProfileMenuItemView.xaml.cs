/*
 * Handles a profile menu item that shows its actions in a popup and answers the view model's
 * export and share requests with a save dialog. The view model's events are hooked when it becomes
 * the DataContext, and unhooked when the DataContext changes again or the view model reports
 * Disposed. Opening the popup captures the mouse and watches PreviewMouseDown on the main window,
 * so a click outside the popup closes it; clicking a menu item closes it too.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.Wpf.Views.Configuration;

public partial class ManageNtripProfileMenuItemView : UserControl
{
    /// <summary>
    /// Assigned by OnPopupLoaded; ShowPopup and HidePopup both use it, so they depend on the
    /// popup's Loaded event having fired.
    /// </summary>
    private Popup _popup = null!;
    private ManageNtripProfileMenuItemViewModel? _viewModel;

    public ManageNtripProfileMenuItemView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaches any previous view model before taking the new one, so events from an old item
        // never reach this view.
        CleanupViewModel();

        if (DataContext is ManageNtripProfileMenuItemViewModel vm)
        {
            _viewModel = vm;
            _viewModel.Disposed += OnViewModelDisposed;
            _viewModel.ExportFileRequested += OnExportFileRequested;
            // The desktop's file action is Share: it saves the profile where the user picks.
            _viewModel.ShareFileRequested += OnExportFileRequested;
        }
    }

    private void CleanupViewModel()
    {
        if (_viewModel != null)
        {
            _viewModel.Disposed -= OnViewModelDisposed;
            _viewModel.ExportFileRequested -= OnExportFileRequested;
            _viewModel.ShareFileRequested -= OnExportFileRequested;
            _viewModel = null;
        }
    }

    private async void OnExportFileRequested(object? sender, BrowseFileEventArgs e)
    {
        await ExportOptionsView.ShowSaveFileDialog(e);
    }

    private void OnViewModelDisposed(object? sender, EventArgs e)
    {
        CleanupViewModel();
    }

    private void OnPopupLoaded(object sender, RoutedEventArgs e)
    {
        _popup = (Popup)sender;
    }

    private void OnContextMenuItemClick(object sender, RoutedEventArgs e)
    {
        HidePopup();
    }

    private void OnContextMenuButtonClick(object sender, RoutedEventArgs e)
    {
        ShowPopup();
    }

    private void ShowPopup()
    {
        _popup.IsOpen = true;
        _popup.CaptureMouse();

        MainWindow.Main.PreviewMouseDown += OnPreviewMouseDownAfterPopup;
    }

    /// <summary>
    /// Clicks inside the popup pass through to its items; any other click is marked handled, so it
    /// does not also act on the control beneath, and it closes the popup.
    /// </summary>
    private void OnPreviewMouseDownAfterPopup(object sender, MouseButtonEventArgs e)
    {
        if (_popup.IsMouseOver)
        {
            return;
        }

        e.Handled = true;
        HidePopup();
    }

    private void HidePopup()
    {
        _popup.ReleaseMouseCapture();
        MainWindow.Main.PreviewMouseDown -= OnPreviewMouseDownAfterPopup;
        _popup.IsOpen = false;
    }
}
