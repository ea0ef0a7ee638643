/*
 * Main application window: the constructor resolves services from App.Ioc, sets the
 * application-level MainViewModel as the DataContext, installs a drag-and-drop import handler, and
 * subscribes to ShutdownMessage. On Loaded, a progress message stays up while the view model
 * loads, and status updates from the view model are forwarded into it. Touch, mouse and key input
 * restart the synchronization activity timer. The shutdown message, window closing and the
 * confirmed close each ask CanShutdownEmber first, which broadcasts ShuttingDownMessage and offers
 * to discard unsaved changes. Function-key shortcuts open data folders, start a manual sync and
 * toggle test map layers, advanced form features and the attachment-cache setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Messaging;
using GongSolutions.Wpf.DragDrop;
using DorneBex.DataSync; using Galsanex.Storage;
using GARRINIX.Devices;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.Views; using Galsanex.Wpf.Views.Icons;
using Microsoft.Extensions.Logging;
using Galsanex.Data;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Messaging;
using Galsanex.Wpf.Properties;
using Galsanex.Wpf.Views;
using DataStorageExtensions = Galsanex.Model.DataStorageExtensions;
using Timer = System.Timers.Timer;

namespace Galsanex.Wpf
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolved once at construction; OnClosing checks IsListening so the GPS connection is
        /// stopped before the application shuts down.
        /// </summary>
        private readonly IGeolocationManager _geoLocator;
        /// <summary>
        /// Shared with the drop target and told NotifyClosing before Application.Shutdown in both
        /// the discard path and the confirmed-close path.
        /// </summary>
        private readonly IViewHost _host;
        /// <summary>
        /// Set only when the border element raises Loaded; until then OnRenderSizeChanged returns
        /// without touching margins.
        /// </summary>
        private FrameworkElement? _windowBorder;
        /// <summary>
        /// Registered as this window's drop handler in the constructor.
        /// </summary>
        private readonly AppDropTarget _dropHandler;

        public MainWindow()
        {
            var ioc = App.Ioc;

            _geoLocator = ioc.Get<IGeolocationManager>();

            // Make sure licensing manager is initialized
            ioc.Get<IAccountManager>();

            // Must run before NavigationViewControl is read below, because XAML-named element
            // fields are only assigned during InitializeComponent.
            InitializeComponent();

            var locator = ioc.Get<IViewModelLocator>();
            _host = ioc.Get<IViewHost>();
            // OnLoad casts DataContext back to MainViewModel, so assigning a different type here
            // would make that cast throw during load.
            DataContext = locator.GetViewModel<MainViewModel>(ViewContext.Application);

            var dropSelector = ioc.Get<IImportFlowSelector>();

            // The drop target receives the import flow selector, its own logger, the view host and
            // the navigation presenter that dropped content is shown in.
            _dropHandler = new AppDropTarget(
                dropSelector,
                ioc.Get<ILoggerFactory>().CreateLogger<AppDropTarget>(),
                _host,
                NavigationViewControl.Presenter);


            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(this, _dropHandler);

            // Static reference for other code; if a second MainWindow were constructed it would
            // replace this value.
            Main = this;
            // All awaited startup work happens in OnLoad, so the constructor itself stays
            // synchronous.
            Loaded += OnLoad;

            // Exit if shutdown was requested
            WeakReferenceMessenger.Default.Register<MainWindow, ShutdownMessage>(this, (r, m) => r.OnShutDownMessage(m));

            PreviewKeyDown += OnPreviewWindowKeyDown;

            // Restarting here makes idle time count from window creation rather than from the
            // first user input.
            SynchronizationController.ActivityTimer.Restart();
        }

        /// <summary>
        /// Assigned in the constructor; it stays null until a MainWindow has been created.
        /// </summary>
        public static MainWindow Main { get; private set; }

        /// <summary>
        /// Touch, mouse-down and key-down all restart the activity timer; the base call runs first
        /// so normal event routing is unchanged.
        /// </summary>
        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            base.OnPreviewTouchDown(e);
            InvalidateActivityTimer();
        }

        private static void InvalidateActivityTimer() => SynchronizationController.ActivityTimer.Restart();

        private void OnPreviewWindowKeyDown(object sender, KeyEventArgs e)
        {
            InvalidateActivityTimer();
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            InvalidateActivityTimer();
        }

        /// <summary>
        /// Toggles a uniform border margin: maximizing with margin 0 sets 6 on every side, and
        /// restoring with margin 6 sets 0. Only Top is tested because the thickness is always
        /// uniform, and assigning only on a state change avoids re-setting the margin on every
        /// resize.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            if (_windowBorder == null)
            {
                return;
            }

            if (WindowState == WindowState.Maximized)
            {
                // Bigger margins on maximized window due to odd sizing issues
                if (_windowBorder.Margin.Top <= 0)
                {
                    _windowBorder.Margin = new Thickness(6);
                }
            }
            else
            {
                if (_windowBorder.Margin.Top > 0)
                {
                    _windowBorder.Margin = new Thickness(0);
                }
            }
        }

        /// <summary>
        /// Registered for ShutdownMessage; if CanShutdownEmber refuses, the message stays unhandled
        /// and nothing is shut down.
        /// </summary>
        private void OnShutDownMessage(ShutdownMessage msg)
        {
            if (!CanShutdownEmber())
            {
                return;
            }

            // BeginInvokeOnUI queues the shutdown, so Handled is set and this handler returns
            // before the application actually shuts down.
            System.Mvvm.Current.BeginInvokeOnUI(() => { Application.Current.Shutdown(); });

            msg.Handled = true;
        }

        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            App.Logger.LogDebug("Main window loading");

            // If the window is larger than the primary screen it is shrunk to 90% of the screen
            // height and 85% of its width; for example, a 1080 by 1920 work area gives 972 by
            // 1632.
            if (SystemParameters.FullPrimaryScreenHeight < ActualHeight ||
                SystemParameters.FullPrimaryScreenWidth < ActualWidth)
            {
                Height = SystemParameters.FullPrimaryScreenHeight * 0.9;
                Width = SystemParameters.FullPrimaryScreenWidth * 0.85;
            }

            var sw = Stopwatch.StartNew();

            // Awaited before any loading work so that the local status handler below always has a
            // shown message to update.
            var msg = await ProgressMessage.ShowAsync(StringResources.MainWindow_Loading);

            DevExpress.Xpf.Core.ApplicationThemeHelper.ApplicationThemeName = null;

            // The stopwatch started before the progress message, so this figure covers showing the
            // message and resetting the theme name.
            App.Logger.LogDebug($"Loaded devexpress DLLs {sw.ElapsedMilliseconds} ms");

            // Copies each status text into the progress message and hides it once the view model
            // asks; the finally block checks IsHideRequested so the message is not hidden a second
            // time.
            async void HandleLoadingStatusUpdate(object a, LoadingStatusEventArgs args)
            {
                msg.Status = args.Status;
                if (args.HideProgress)
                {
                    await msg.Hide();
                }
            }

            try
            {
                var viewModel = (MainViewModel)DataContext;
                var viewModelSw = Stopwatch.StartNew();
                // Subscribed before LoadAsync so the earliest status updates already reach the
                // progress message.
                viewModel.LoadingStatusUpdate += HandleLoadingStatusUpdate;

                await viewModel.LoadAsync();

                App.Logger.LogDebug($"Main view model loaded after {viewModelSw.ElapsedMilliseconds} ms");

                // Reached only after a successful load, so a load exception skips the update check
                // and the test-layer restore.
                App.Updater.CheckForUpdates(false);

                var settings = App.Ioc.Get<IAppSettings>();
                // Restores the persisted flag that Ctrl+F9 toggles and saves, so test layers
                // survive a restart.
                if (settings.EnableTestMapLayers)
                {
                    MapTileLayerSource.AllowAllLayers = true;
                    App.Logger.LogInformation("Test map layers enabled");

                    AnalyticsWrapper.TrackEvent("TestMapLayer");
                }
            }
            catch (Exception err)
            {
                // A load failure is logged and shown as a toast; the window stays open with
                // whatever the view model managed to load.
                App.Logger.LogError(err, err.Message);
                await ToastNotification.ShowError($"{StringResources.MainWindowLoad_FailedPrefix}{err.Message}");
            }
            finally
            {
                // Runs on both success and failure, so the progress message never stays on screen
                // after loading ends.
                if (!msg.IsHideRequested)
                {
                    await msg.Hide();
                }

                App.Logger.LogDebug("Finished Main Window load");
            }
        }

        /// <summary>
        /// Returns true when no ShuttingDownMessage receiver set PreventShutDown. Otherwise the
        /// warning is shown without waiting and false is returned at once, so the caller cancels
        /// and the user's later choice either calls DiscardChangesAndClose or does nothing.
        /// </summary>
        private bool CanShutdownEmber()
        {
            // Check for opened edit dialogs
            var msg = ShuttingDownMessage.Send();

            if (!msg.PreventShutDown)
            {
                return true;
            }

            App.Logger.LogInformation("Shut down was prevented");

            UserNotification
                .ShowWarning(StringResources.UnsavedChanges_Message, StringResources.UnsavedChanges_Title,
                    NotificationAction.ForAction(
                        DiscardChangesAndClose,
                        StringResources.UnsavedChanges_CloseAnyway),
                    NotificationAction.NoOp(StringResources.Dialog_Cancel))
                .SafeFireAndForget();

            return false;
        }

        private void DiscardChangesAndClose()
        {
            // Lets the host react to the close before the shutdown is invoked on the UI thread;
            // CanShutdownEmber is not asked again because the user chose to discard changes.
            _host.NotifyClosing();
            System.Mvvm.Current.InvokeOnUI(() => { Application.Current.Shutdown(); });
        }


        /// <summary>
        /// Because this method is async void, it returns to WPF at its first await, so every
        /// e.Cancel assignment must happen before that point for the close to be held back.
        /// </summary>
        protected override async void OnClosing(CancelEventArgs e)
        {
            if (!CanShutdownEmber())
            {
                e.Cancel = true;
                return;
            }

            if (_geoLocator?.IsListening ?? false)
            {
                // Loading dialog for closing gps connection
                // We need potentially long hangs to appear as their own operation
                e.Cancel = true;

                try
                {
                    App.Logger.LogInformation("Closing connection to GPS");

                    var msg = await ProgressMessage.ShowAsync(StringResources.GnssConfig_ClosingConnection);

                    // Stopping runs on a thread-pool thread so the UI thread stays free to show
                    // the progress message while the disconnect may hang.
                    await Task.Run(async () =>
                    {
                        // Disconnects 
                        await _geoLocator.StopListeningAsync();

                        // close loading message
                        await msg.Hide();
                    });

                    Application.Current.Shutdown();
                }
                catch (Exception err)
                {
                    // On failure the error is only logged; since this close was already cancelled,
                    // the window stays open.
                    App.Logger.LogError(err, err.Message);
                }
            }


            // Reached when shutdown is allowed and no GPS listener is active, or after the GPS
            // branch has finished; the base call raises the Closing event as usual.
            App.Logger.LogDebug("Main window closing...");
            base.OnClosing(e);
        }


        protected override async void OnPreviewKeyUp(KeyEventArgs e)
        {
            // Keys already handled further down the tree are ignored, so no shortcut fires twice.
            if (e.Handled)
            {
                return;
            }

            if (e.Key == Key.F4)
            {
                // Ctrl+F4 opens the folder of the active project database when one is open;
                // without Ctrl, or with no active database, F4 falls through to the app data root
                // below.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    var projectStorage = App.Ioc.Get<IProjectStorage>();
                    if (projectStorage != null && projectStorage.ActiveDatabasePath != null)
                    {
                        App.Logger.LogInformation(
                            "Opening active project directory " + projectStorage.ActiveDatabasePath);
                        // Explorer is started from the WINDIR path with the folder as its
                        // argument; each folder-opening branch returns before the base call.
                        Process.Start(
                            Environment.GetEnvironmentVariable("WINDIR") + "\\explorer.exe",
                            Path.GetDirectoryName(projectStorage.ActiveDatabasePath));
                        return;
                    }
                }

                var settings = App.Ioc.Get<ILocations>();
                App.Logger.LogInformation(
                    "Opening app data root {0} after {1} key pressed",
                    settings.LocalUserAppDataRoot,
                    e.Key);
                Process.Start(
                    Environment.GetEnvironmentVariable("WINDIR") + "\\explorer.exe",
                    settings.LocalUserAppDataRoot);
                return;
            }

            // F2 opens the documents root taken from ILocations.
            if (e.Key == Key.F2)
            {
                var settings = App.Ioc.Get<ILocations>();
                App.Logger.LogInformation(
                    "Opening local data root {0} after {1} key pressed",
                    settings.LocalUserAppDocumentsRoot,
                    e.Key);
                
                Process.Start(
                    Environment.GetEnvironmentVariable("WINDIR") + "\\explorer.exe",
                    settings.LocalUserAppDocumentsRoot);
                return;
            }

            if (e.Key == Key.F8)
            {
                try
                {
                    // F8 locates the per-user roaming-and-local configuration file and opens its
                    // folder. It returns whether or not the folder exists; only a
                    // ConfigurationErrorsException lets the key fall through to the later checks
                    // and the base call.
                    var configFile =
                        System.Configuration.ConfigurationManager.OpenExeConfiguration(
                            System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal);

                    var dir = Path.GetDirectoryName(configFile.FilePath);

                    if (dir != null && Directory.Exists(dir))
                    {
                        Process.Start(
                            Environment.GetEnvironmentVariable("WINDIR") + "\\explorer.exe",
                            dir
                        );
                    }
                    else
                    {
                        App.Logger.LogWarning("Failed to find settings file {0} to open in explorer", dir);
                    }

                    return;
                }
                catch (System.Configuration.ConfigurationErrorsException err)
                {
                    App.Logger.LogError(err, err.Message);
                }
            }

            if (e.Key == Key.F5)
            {
                // F5 starts a manual sync; no later check matches F5, so after the sync this
                // reaches the base call.
                await ManualSync();
            }

            // Ctrl+F9 flips the static test-layer flag and persists it as EnableTestMapLayers,
            // which OnLoad reads on the next start.
            if (e.Key == Key.F9
                && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Toggle test map layers
                if (!MapTileLayerSource.AllowAllLayers)
                {
                    MapTileLayerSource.AllowAllLayers = true;

                    _ = await ToastNotification.ShowSuccess(StringResources.TestMapLayers_Enabled);

                    AnalyticsWrapper.TrackEvent("TestMapLayer");
                }
                else
                {
                    App.Logger.LogInformation("Disabled test map layers");
                    MapTileLayerSource.AllowAllLayers = false;
                }

                var appSettings = App.Ioc.Get<IAppSettings>();
                if (appSettings is not null)
                {
                    appSettings.EnableTestMapLayers = MapTileLayerSource.AllowAllLayers;
                    await appSettings.Save();
                }
            }

            // Ctrl+Shift+F1 only ever turns advanced form features on; a second press just reports
            // they are already enabled, and e.Handled is set only on the first enable.
            if (e.Key == Key.F1
                && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (TemplateDesignerViewModel.AllowAdvancedFormFeatures)
                {
                    _ = await UserNotification.ShowSuccess(StringResources.AdvancedFeatures_AlreadyEnabled, StringResources.AdvancedFeatures_Title);
                }
                else
                {
                    TemplateDesignerViewModel.AllowAdvancedFormFeatures = true;
                    _ = await UserNotification.ShowNormal(StringResources.AdvancedFeatures_Enabled, StringResources.AdvancedFeatures_Title);
                    e.Handled = true;

                    AnalyticsWrapper.TrackEvent("Advanced Features", new Dictionary<string, string>
                    {
                        { "MainWindow", "Yes" },
                        { "Version", App.Application.Version }
                    });
                }
            }

            // Ctrl+F3 flips the attachment-cache setting through ToggleAttachmentCacheSettings
            // when settings can be resolved.
            if (e.Key == Key.F3
                && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                var settings = App.Ioc.Get<IAppSettings>();

                if (settings != null)
                {
                    await ToggleAttachmentCacheSettings(settings);
                }
            }

            if (e.Key == Key.F6
                && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // The warning naming the active database is shown only when the storage is the
                // concrete SynchronizableDataStorage type.
                var storage = App.Ioc.Get<ISynchronizableDataStorage>();

                if (storage is SynchronizableDataStorage sds)
                {
                    _ = await UserNotification
                        .ShowWarning(string.Format(StringResources.CloudUploadUtility_Message,
                                sds.ActiveDatabaseName),
                            StringResources.CloudUploadUtility_Title,
                            NotificationAction.ForAction(
                                () =>
                                {
                                },
                                StringResources.CloudUploadUtility_UploadData));
                }
            }

            // When an earlier branch awaited, this async void method has already returned to WPF,
            // so the base call runs only after that awaited work finishes.
            base.OnPreviewKeyUp(e);
        }


        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Kludge for third-party data grid control in which tabbing between cells is going to other UI controls
            if (e.Key == Key.Tab)
            {
                // The Tab workaround applies only when the current screen is an EditRecordView
                // whose view model has no selected item.
                var editRecordView = NavigationViewControl.Presenter.ScreenHost.View as EditRecordView;
                if (editRecordView is not null)
                {
                    if (editRecordView.ViewModel.Selected is null)
                    {
                        editRecordView.TryHandleTabKeyPress(e);

                        // When the view consumed the Tab, the base call is skipped so the window
                        // does not move focus to another control.
                        if (e.Handled)
                        {
                            App.Logger.LogInformation("tab handled @ window");
                            return;
                        }
                    }
                }
            }

            base.OnPreviewKeyDown(e);
        }


        /// <summary>
        /// Resolves the sync controller and storage on every call and records analytics only after
        /// a successful sync; failures inside the try are logged and shown as a toast, not
        /// rethrown.
        /// </summary>
        private static async Task ManualSync()
        {
            try
            {
                var controller = App.Ioc.Get<ISynchronizationController>();
                var ss = App.Ioc.Get<ISynchronizableDataStorage>();

                await controller!.ManualSync(ss);

                AnalyticsWrapper.TrackEvent("ManualSync");
            }
            catch (Exception e)
            {
                App.Logger.LogError(e, "Manual cloud sync failed");
                await ToastNotification.ShowError(StringResources.CloudSync_Failed);
            }
        }

        /// <summary>
        /// Flips DeleteAttachmentCacheAfterUpload and reports the new state. For example, false
        /// becomes true, and with initialized storage the user may clear the cache now or choose
        /// re-enable, which calls this method again, flipping the value back to false and showing
        /// the retain-locally toast. The setting is saved only after the notification has been
        /// started without waiting for it.
        /// </summary>
        private static async Task ToggleAttachmentCacheSettings(IAppSettings settings)
        {
            settings.DeleteAttachmentCacheAfterUpload = !settings.DeleteAttachmentCacheAfterUpload;

            if (settings.DeleteAttachmentCacheAfterUpload)
            {
                var storage = App.Ioc.Get<ISynchronizableDataStorage>();
                if (storage is SynchronizableDataStorage { IsInitialized: true })
                {
                    UserNotification
                        .ShowNormal(StringResources.AttachmentCache_SettingsChanged_Message,
                            StringResources.AttachmentCache_SettingsChanged_Title,
                            NotificationAction.ForAction(
                                () => storage.ClearAttachmentCache().SafeFireAndForget(App.Logger), StringResources.AttachmentCache_Clear),
                            NotificationAction.ForAction(
                                async () => await ToggleAttachmentCacheSettings(settings),
                                StringResources.AttachmentCache_ReEnable),
                            NotificationAction.NoOp(StringResources.Dialog_Ok))
                        .SafeFireAndForget();
                }
                else
                {
                    ToastNotification.ShowSuccess(StringResources.AttachmentCache_DeleteAfterUpload).SafeFireAndForget();
                }
            }
            else
            {
                ToastNotification.ShowSuccess(StringResources.AttachmentCache_RetainLocally).SafeFireAndForget();
            }

            await settings.Save();
            
            // Records the value just saved, so a later toggle made from the notification is
            // tracked by its own call.
            AnalyticsWrapper.TrackEvent("AttachmentCache", new Dictionary<string, string>
            {
                { "Enabled", settings.DeleteAttachmentCacheAfterUpload.ToString() },
                { "Version", App.Application.Version }
            });
        }


        private void CloseWindowExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var storageController = App.Ioc.Get<ISynchronizableDataStorage>();
            var syncController = App.Ioc.Get<ISynchronizationController>();
            var settings = App.Ioc.Get<IAppSettings>();

            // Treats sync as unfinished when the storage has pending push data or a sync in
            // progress, or when the controller reports a sync; a null storage counts as neither.
            var activeSync = storageController is { HasPendingPushData: true } or { SyncInProgress: true } ||
                             syncController.SyncInProgress;

            if (storageController is { IsOfflineOnly: true })
            {
                activeSync = false;
            }

            // Offline-only storage or manual sync behavior clears the warning; for example,
            // pending push data with Manual sync leads to the plain exit confirmation.
            if (settings.SyncBehavior == CloudSyncBehavior.Manual)
            {
                activeSync = false;
            }

            if (activeSync)
            {
                // The unfinished-sync warning offers three choices: start a sync without closing,
                // close anyway through ConfirmClose, or cancel.
                UserNotification
                    .ShowWarning(StringResources.CloudSync_UnfinishedWarning,
                        StringResources.CloudSync_InProgress_Title, NotificationAction.ForAction(
                        () =>
                        {
                            ManualSync().SafeFireAndForget(App.Logger);
                        }, StringResources.Dialog_Sync), NotificationAction.ForAction(ConfirmClose,
                        StringResources.Dialog_Close), NotificationAction.NoOp(StringResources.Dialog_Cancel))
                    .SafeFireAndForget();

                AnalyticsWrapper.TrackEvent("Unfinished Sync");
            }
            else
            {
                UserNotification
                    .ShowNormal(StringResources.Application_ExitConfirmation,
                        string.Format(StringResources.Application_CloseTitle,
                            Properties.Resources.AppName),
                        NotificationAction.ForAction(
                            ConfirmClose, StringResources.Dialog_Close),
                        NotificationAction.NoOp(StringResources.Dialog_Cancel))
                    .SafeFireAndForget();
            }
        }

        private void ConfirmClose()
        {
            // Asked again here because the user's choice arrives later from the notification, and
            // an edit may have begun since the prompt appeared.
            if (!CanShutdownEmber())
            {
                return;
            }

            _host.NotifyClosing();
            // Without a current Application the window is simply closed instead of shutting down
            // the application.
            if (Application.Current is not null)
            {
                System.Mvvm.Current.InvokeOnUI(() => { Application.Current.Shutdown(); });
            }
            else
            {
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Logged on both sides of the base call, so the log shows whether base OnClosed itself
            // completed.
            App.Logger.LogInformation("Main Window Closing");

            base.OnClosed(e);

            App.Logger.LogInformation("Main Window Closed");
        }

        private void MaximizeWindowExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The state is read from this window, but the restore or maximize is applied to the
            // command parameter, which must be a Window or the cast throws.
            if (WindowState == WindowState.Maximized)
            {
                SystemCommands.RestoreWindow((Window)e.Parameter);
            }
            else
            {
                SystemCommands.MaximizeWindow((Window)e.Parameter);
            }
        }

        private void MinimizeWindowExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The command parameter must be a Window, the same as for maximize.
            SystemCommands.MinimizeWindow((Window)e.Parameter);
        }


        private void OnWindowBorderLoaded(object sender, RoutedEventArgs e)
        {
            // Stores the border for OnRenderSizeChanged; size changes before this point do not
            // touch the margin.
            _windowBorder = (FrameworkElement)sender;
            InvalidateWindowMargin();
        }


        private void InvalidateWindowMargin()
        {
        }


        private async void OnSyncButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // ConfigureAwait(false) lets the continuation resume off the UI thread; only
                // logging runs after this await.
                await ManualSync().ConfigureAwait(false);
            }
            catch (Exception err)
            {
                App.Logger.LogError(err, "Manual sync failed");
            }
        }
    }
}
