/*
 * Builds a grid of three stacked hosts: screens at the bottom, a dialog above them and
 * notifications on top. All three are wrapped in one WpfViewPresenter, which moves every read and
 * write of those hosts onto the thread that owns them. Property reads block through
 * Dispatcher.Invoke. Show and hide calls queue through InvokeAsync and return a Task that
 * completes once the change is made.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Galsanex.Subscription;
using Galsanex.Wpf;
using Mvvm.Core;

namespace DorneBex.Wpf.Views
{
    /// <summary>
    /// The main window's navigation area: screens stack in <see cref="WpfViewPresenter.ScreenHost"/>,
    /// a dialog lies over them, and notifications lie over both. The view model it is given as
    /// DataContext gets its <see cref="Presenter"/>, so the view host shows its screens here.
    /// </summary>
    public class NavigationViewControl : ContentControl
    {
        public NavigationViewControl()
        {
            // Children added later draw on top, so this order puts the dialog above the screens
            // and the notifications above both.
            var screenHost = new WpfViewHost();
            // Starts collapsed, so an empty dialog layer neither covers the screens nor takes
            // their input.
            var dialogHost = new ContentControl { Visibility = Visibility.Collapsed };
            // Top alignment gives a notification only its own height instead of the whole grid.
            var notificationHost = new ContentControl { VerticalAlignment = VerticalAlignment.Top };
            var grid = new Grid();
            grid.Children.Add(screenHost);
            grid.Children.Add(dialogHost);
            grid.Children.Add(notificationHost);
            Content = grid;

            Presenter = new WpfViewPresenter(screenHost, dialogHost, notificationHost);
            // Runs for each new DataContext. A context that does not implement
            // IViewPresenterAttachable, or a null one, gets nothing.
            DataContextChanged += (_, e) => (e.NewValue as IViewPresenterAttachable)?.AttachViewPresenter(Presenter);
        }

        public WpfViewPresenter Presenter { get; }
    }

    /// <summary>
    /// Shows the views the view host hands over, always on the control's own thread.
    /// </summary>
    public class WpfViewPresenter : IViewPresenter
    {
        private readonly ContentControl _dialogHost;
        private readonly ContentControl _notificationHost;

        public WpfViewPresenter(WpfViewHost screenHost, ContentControl dialogHost, ContentControl notificationHost)
        {
            ScreenHost = screenHost;
            _dialogHost = dialogHost;
            _notificationHost = notificationHost;
        }

        public WpfViewHost ScreenHost { get; }

        /// <summary>
        /// Invoke blocks until the UI thread has read the value. When called on that thread, it
        /// runs at once.
        /// </summary>
        public object Content => ScreenHost.Dispatcher.Invoke(() => ScreenHost.View);

        public object DialogContent => _dialogHost.Dispatcher.Invoke(() => _dialogHost.Content);

        public object NotificationContent
        {
            get => _notificationHost.Dispatcher.Invoke(() => _notificationHost.Content);
            set => _notificationHost.Dispatcher.Invoke(() => _notificationHost.Content = value);
        }

        public IList<string> ViewAssemblies { get; } = new List<string> { typeof(WpfViewHost).Assembly.GetName().Name };

        public Task ShowView(object nativeView, ScreenRequest request) =>
            ScreenHost.Dispatcher.InvokeAsync(() => ScreenHost.Show(nativeView, request)).Task;

        public Task HideView(ScreenRequest request) =>
            ScreenHost.Dispatcher.InvokeAsync(() => ScreenHost.Hide(request)).Task;

        /// <summary>
        /// Replaces any dialog already shown. The request is not read.
        /// </summary>
        public Task ShowDialog(object nativeView, ScreenRequest request) =>
            _dialogHost.Dispatcher.InvokeAsync(() =>
            {
                _dialogHost.Content = nativeView;
                _dialogHost.Visibility = Visibility.Visible;
            }).Task;

        /// <summary>
        /// Hides whatever dialog is shown, whichever request is passed.
        /// </summary>
        public Task HideDialog(ScreenRequest request) =>
            _dialogHost.Dispatcher.InvokeAsync(() =>
            {
                _dialogHost.Content = null;
                _dialogHost.Visibility = Visibility.Collapsed;
            }).Task;
    }
}
