/*
 * Code-behind for a WPF view that starts an update check whenever it loads. Its click handlers
 * open fixed web pages in the system browser, and its double-click handlers run view-model
 * commands. The view model comes from the ViewModel property, which prefers a bound instance and
 * otherwise reads DataContext on the UI thread. The command handlers do nothing while that
 * property is null. The explicit IWinView members forward to this control's own layout properties
 * and events, so callers can drive the view through the interface alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc;
using Serilog;
using System.Diagnostics;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(AboutViewModel))]
    public partial class AboutView : IView<AboutViewModel>, IWinView<AboutViewModel>
    {
        private const string JUNIPER_URL = @"http://www.vendor.example";

        /// <summary>
        /// Checked first by ViewModel; while it is null, each access falls back to casting
        /// DataContext.
        /// </summary>
        private AboutViewModel? _boundViewModel;

        public AboutView()
        {
            InitializeComponent();
            // WPF can raise Loaded more than once, for example when the view is taken out of and
            // put back into the visual tree, so the update check runs on each load, not once per
            // instance.
            this.Loaded += OnLoad;
        }

        /// <summary>
        /// Handle loading of the view
        /// </summary>
        private static void OnLoad(object sender, RoutedEventArgs e)
        {
            App.Updater.CheckForUpdates(true);
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            OpenLink(JUNIPER_URL);
        }

        private void UserManual_OnClick(object sender, RoutedEventArgs e)
        {
            OpenLink(@"https://support.vendor.example/manual/index.htm");
        }

        private void UserAgreement_OnClick(object sender, RoutedEventArgs e)
        {
            OpenLink(@"https://vendor.example/company/user-agreement");
        }

        private static void OpenLink(string url)
        {
            try
            {
                // UseShellExecute must be true for a URL: without it .NET tries to start the
                // string as an executable file and throws, while the shell hands it to the default
                // browser.
                Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Every exception is logged with the URL as a structured property and not
                // rethrown, so a failed launch does not escape the click handler.
                Log.ForContext<AboutView>().Error(ex, "Failed to open {Url} in the default browser", url);
            }
        }

        /// <summary>
        /// async void is the only shape an event handler can take here; the empty catch keeps a
        /// failing command from escaping onto the dispatcher as an unhandled exception.
        /// </summary>
        private async void OnUsernameDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a left double click toggles; right and middle clicks return at once.
            if (e.ChangedButton != MouseButton.Left) return;

            try
            {
                // ViewModel is null when no instance is bound and DataContext is not an
                // AboutViewModel, so the command is skipped.
                if (ViewModel is null) return;
                await ViewModel.ToggleExperimentalModeCommand.ExecuteAsync(null);
            }
            catch { }
        }

        private async void OnVersionDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Left runs the logging-level toggle and right runs the notification samples, each
            // with the same null check and swallowed errors; any other button matches neither
            // branch and does nothing.
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    if (ViewModel is null) return;
                    await ViewModel.ToggleLoggingLevelCommand.ExecuteAsync(null);
                }
                catch { }
                return;
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                try
                {
                    if (ViewModel is null) return;
                    await ViewModel.ShowNotificationsSamplesCommand.ExecuteAsync(null);
                }
                catch { }
            }
        }

        //Redistributed code

        public new AboutViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
        /// <summary>
        /// Returns the same object as the typed property, so code that only knows IView sees the
        /// same view model.
        /// </summary>
        IViewModel IView.ViewModel => ViewModel;
        private AboutViewModel? SafeCastDataContext()
        {
            // DataContext is a dependency property that may be read only on its dispatcher's
            // thread; Dispatcher.Invoke runs the read there synchronously and blocks the calling
            // thread until it completes.
            if (Dispatcher.CheckAccess())
                return DataContext as AboutViewModel;
            else
                return Dispatcher.Invoke(() => DataContext as AboutViewModel);
        }
        //it is strongly suggested to call BindViewModel in Constructor
        void IView.BindViewModel(IViewModel viewModel) => BindViewModel((AboutViewModel)viewModel);

        private void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _ = sender as AboutViewModel;
        }

        /// <summary>
        /// Each IWinView member below reads or writes the inherited WPF property of the same name
        /// on this control.
        /// </summary>
        double IWinView.ActualHeight => ActualHeight;
        double IWinView.ActualWidth => ActualWidth;
        double IWinView.Height { get => Height; set => Height = value; }
        HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }
        bool IWinView.IsFocused => IsFocused;
        bool IWinView.IsVisible => IsVisible;
        Thickness IWinView.Margin { get => Margin; set => Margin = value; }
        double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }
        double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }
        double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }
        double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }
        object? IWinView.Tag { get => Tag; set => Tag = value; }
        VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }
        Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }
        double IWinView.Width { get => Width; set => Width = value; }

        bool IWinView.IsLoaded => IsLoaded;

        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add => DataContextChanged += value;
            remove => DataContextChanged -= value;
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add => base.IsVisibleChanged += value;
            remove => base.IsVisibleChanged -= value;
        }
        event MouseButtonEventHandler IWinView.MouseDown
        {
            add => MouseDown += value;
            remove => MouseDown -= value;
        }

        event MouseButtonEventHandler IWinView.MouseUp
        {
            add => MouseUp += value;
            remove => MouseUp -= value;
        }

        event RoutedEventHandler IWinView.Loaded
        {
            add => base.Loaded += value;
            remove => Loaded -= value;
        }
    }
}
