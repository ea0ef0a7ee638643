/*
 * Acts as the application shell's view model: it builds the side menu, tracks which menu item is
 * selected, works out the header title and the sync indicator, and gates the header back and menu
 * buttons. Screens are opened by creating screen messages and calling Show, and navigation state
 * is read from the ViewHost. AttachViewPresenter must create that ViewHost before any navigation
 * or menu refresh can reach the screen state. Storage events (initialized, closed, data inserted,
 * sync progress and completion) refresh the supported data, menu items, title and sync indicators.
 * LoadAsync runs the startup sequence: directories, home screen, license flow, then analytics.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.DataSync; using Galsanex.Storage;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX; using GARRINIX.Devices;
using GARRINIX.Geometry;
using DorneBex.Licensing.Model;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data;
using Galsanex.Data.Export;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Implements IViewPresenterAttachable so the host UI can hand over or remove its view
    /// presenter through AttachViewPresenter.
    /// </summary>
    public class MainViewModel : ViewModelBase, IViewPresenterAttachable
    {
        #region Properties

        private readonly IApplication _application;
        private readonly IViewModelLocator _viewModelLocator;
        private readonly ICommandManager _commandManager;
        private readonly ILocations _locations;
        private readonly Galsanex.Subscription.ILicenseFlowManager _licenseFlowManager;
        private readonly IViewFactory _viewFactory;
        private readonly IPlatformServices _platformServices;
        private readonly ISynchronizationController _syncController;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// The single home screen instance, created on first use in ShowHomeScreen and afterwards
        /// compared by reference to tell whether the current screen is home.
        /// </summary>
        private HomeScreenMessage _homeScreenMessage;
        /// <summary>
        /// The GNSS configuration dialog that is showing or has been requested, or null; it is
        /// cleared only by its own AfterHidden callback.
        /// </summary>
        private GnssConfigurationMessage _gnssMsg;
        /// <summary>
        /// The HUD is created only on the first read of LocationSourceHud and is tied to this view
        /// model's disposal through DisposeWith.
        /// </summary>
        private readonly Lazy<LocationSourceHudViewModel> _locationSourceHud;

        public LocationSourceHudViewModel LocationSourceHud => _locationSourceHud.Value;
        public IProjectStorage Storage { get; }
        public IAppSettings Settings { get; }
        /// <summary>
        /// Recreated on each AttachViewPresenter call, and the previous instance is disposed before
        /// it is replaced.
        /// </summary>
        private DorneBex.Mvvm.ViewNavigationHandler _viewNavigationHandler;
        /// <summary>
        /// The ViewHost property reads and writes through this shared wrapper, so any other holder
        /// of the wrapper sees the same host as this view model.
        /// </summary>
        private readonly ViewHostWrapper _viewHostWrapper;

        /// <summary>
        /// Null until AttachViewPresenter supplies a presenter, so every member that reads it
        /// depends on that call having been made.
        /// </summary>
        private IViewHost ViewHost
        {
            get => _viewHostWrapper.ViewHost;
            set => _viewHostWrapper.ViewHost = value;
        }

        /// <summary>
        /// Holds the history of selected menu items, pushed by the SelectedMenuItem setter;
        /// consecutive selections of the same item are stored once.
        /// </summary>
        private readonly Stack<IMenuItem> _selectedMenuItems = new Stack<IMenuItem>();

        // UI Elements
        public ObservableCollection<MenuItem<MenuItems>> Menu { get; } = new ObservableCollection<MenuItem<MenuItems>>();

        private MenuItem<MenuItems> _selectedMenuItem;
        /// <summary>
        /// The setter returns early when the value does not change. A null value is stored, but no
        /// item is deselected, nothing is pushed and Title is not raised. For example, selecting
        /// Home and then Setup deselects Home and leaves the stack as [Home, Setup]. If Setup is
        /// then set to null and selected again, Setup is already on top of the stack, so nothing is
        /// pushed and Title is not raised.
        /// </summary>
        public MenuItem<MenuItems> SelectedMenuItem
        {
            get => _selectedMenuItem;
            set
            {
                var old = _selectedMenuItem;

                if (!SetProperty(ref _selectedMenuItem, value))
                    return;

                if (value != null)
                {
                    if (old != null)
                        old.IsSelected = false;

                    if (_selectedMenuItems.Count > 0 && Equals(_selectedMenuItems.Peek(), value))
                        return;

                    _selectedMenuItems.Push(value);

                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        /// <summary>
        /// Created on first read. CanNavigateBack decides whether it is enabled, and InvalidateBack
        /// asks it to re-query that state.
        /// </summary>
        public ICommand NavigateBackCommand => _navigateBackCommand
            ?? (_navigateBackCommand = new AsyncRelayCommand(NavigateBack, CanNavigateBack));
        private AsyncRelayCommand _navigateBackCommand;

        // Properties
        private bool _isWorking;
        /// <summary>
        /// Reports true for the whole time storage is syncing, whatever was stored in the field, so
        /// OnSyncStateChanged and OnSyncCompleted both raise this property.
        /// </summary>
        public bool IsWorking
        {
            get
            {
                if (Storage.SyncInProgress)
                    return true;

                return _isWorking;
            }
            set => SetProperty(ref _isWorking, value);
        }

        private bool _isMoreOptionsVisible;
        public bool IsMoreOptionsVisible
        {
            get => _isMoreOptionsVisible;
            set => SetProperty(ref _isMoreOptionsVisible, value);
        }

        /// <summary>
        /// Title is chosen in order of precedence: the current view's title when it differs from
        /// the application title, then the override, then the open database name, and finally the
        /// application title. For example, with no view title, no override and database "Site A"
        /// open, the result is "Site A".
        /// </summary>
        public string Title
        {
            get
            {
                if (_viewHostWrapper.TryGetViewTitle(out string title) && title != _application.Title)
                {
                    return title;
                }

                if (!string.IsNullOrEmpty(_overideTitle))
                    return _overideTitle;

                if (Storage.IsInitialized && Storage.ActiveDatabaseName != null)
                    return Storage.ActiveDatabaseName;

                return _application.Title;
            }
        }

        private string _overideTitle;
        /// <summary>
        /// Any real change also raises Title, because Title reads this value.
        /// InvalidateSupportedData resets it to null.
        /// </summary>
        public string OverideTitle
        {
            get => _overideTitle;
            set
            {
                if (SetProperty(ref _overideTitle, value))
                    OnPropertyChanged(nameof(Title));
            }
        }

        //Main Menu Button
        public ICommand ShowMainMenuCommand => _showMainMenuCommand
            ?? (_showMainMenuCommand = new RelayCommand(ShowMainMenu, CanShowMainMenu));
        private RelayCommand _showMainMenuCommand;

        private bool _isMenuVisible;
        /// <summary>
        /// A change re-runs InvalidateBack, because CanNavigateBack reports false for as long as
        /// the menu is open.
        /// </summary>
        public bool IsMenuVisible
        {
            get => _isMenuVisible;
            set
            {
                if (SetProperty(ref _isMenuVisible, value))
                    InvalidateBack();
            }
        }

        public BannerViewModel BannerViewModel { get; }

        public AsyncRelayCommand GnssConfigurationCommand => _gnssConfigurationCommand
            ?? (_gnssConfigurationCommand = new AsyncRelayCommand(ShowGnssConfiguration));
        private AsyncRelayCommand _gnssConfigurationCommand;

        /// <summary>
        /// Starts as true and keeps that value until InvalidateSupportedData has queried an
        /// initialized storage.
        /// </summary>
        private bool _supportsGnssData = true;
        public bool SupportsGnssData
        {
            get => _supportsGnssData;
            set => SetProperty(ref _supportsGnssData, value);
        }

        private bool _isCloudSyncButtonVisible;
        public bool IsCloudSyncButtonVisible
        {
            get => _isCloudSyncButtonVisible;
            set => SetProperty(ref _isCloudSyncButtonVisible, value);
        }

        /// <summary>
        /// True whenever any push, attachment push or pull operation is still pending.
        /// </summary>
        public bool IsSyncTextVisible
        {
            get
            {
                if (Storage.PendingPushOperations > 0)
                    return true;

                if (Storage.PendingAttachmentPushOperations > 0)
                    return true;

                if (Storage.PendingPullOperations > 0)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Shows both arrows when a push (data or attachment) and a pull are both pending.
        /// Otherwise it shows the up arrow when storage reports pending push data, the down arrow
        /// for pending pulls only, and null when nothing is pending.
        /// </summary>
        public string SyncText
        {
            get
            {
                if (Storage.PendingPushOperations + Storage.PendingAttachmentPushOperations > 0 && Storage.PendingPullOperations > 0)
                {
                    return "▲ ▼";
                }

                if (Storage.HasPendingPushData)
                {
                    return "▲";
                }

                if (Storage.PendingPullOperations > 0)
                {
                    return "▼";
                }

                return null;
            }
        }

        /// <summary>
        /// Every indicator that depends on the sync counters or on SyncInProgress is raised here.
        /// </summary>
        private void OnSyncStateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(SyncText));
            OnPropertyChanged(nameof(IsSyncTextVisible));
            OnPropertyChanged(nameof(IsWorking));
        }

        /// <summary>
        /// Supported data is only re-checked when the inserted objects include traits; the work is
        /// added to the event's handling tasks, not run here.
        /// </summary>
        private void OnDataInserted(object sender, DataObjectChangedEventArgs e)
        {
            if (e.ChangedTypesInclude<Trait>())
            {
                e.AddHandlingTask(InvalidateSupportedData, false);
            }
        }


        /// <summary>
        /// The handler is async void because it is an event handler. Supported data is refreshed
        /// before the menu, then the title and sync button follow, now that the storage state has
        /// changed.
        /// </summary>
        private async void OnDataStorageInitialized(object sender, EventArgs e)
        {
            await InvalidateSupportedData();
            await InvalidateMenu();
            OnPropertyChanged(nameof(Title));
            InvalidateSyncButtonVisibility();
        }

        /// <summary>
        /// The same refresh runs on close. InvalidateSupportedData returns at once when storage is
        /// not initialized, so SupportsGnssData keeps its last value, while InvalidateMenu hides
        /// Search.
        /// </summary>
        private async void OnDataStorageClosed(object sender, EventArgs e)
        {
            await InvalidateSupportedData();
            await InvalidateMenu();
            OnPropertyChanged(nameof(Title));
            InvalidateSyncButtonVisibility();
        }

        /// <summary>
        /// The indicators are always refreshed and recovered attachments are always reported. The
        /// supported-data re-check is queued only when the sync finished without an error.
        /// </summary>
        private void OnSyncCompleted(object sender, SyncCompletedEventArgs e)
        {
            OnPropertyChanged(nameof(SyncText));
            OnPropertyChanged(nameof(IsSyncTextVisible));
            OnPropertyChanged(nameof(IsWorking));

            if (e.RecoveredAttachmentCount > 0)
                NotifyRecoveredAttachments(e.RecoveredAttachmentCount);

            if (e.Error != null)
            {
                Logger.LogWarning("Sync completed with errors. Active data types will not be invalidated");
                return;
            }

            e.AddHandlingTask(InvalidateSupportedDataAfterSyncAsync, true);
        }

        /// <summary>
        /// Reports attachments Sync recovered (uploaded on a retry after their upload previously failed) to analytics and
        /// informs the user with a toast notification.
        /// </summary>
        private void NotifyRecoveredAttachments(int count)
        {
            // Reporting is optional, so it must never disrupt the sync flow
            try
            {
                // Invariant culture keeps the count's format the same on every device locale.
                AnalyticsWrapper.TrackEvent("Recovered Attachment Uploads", new Dictionary<string, string>
                {
                    { "Count", count.ToString(CultureInfo.InvariantCulture) },
                });

                // A single recovered attachment uses its own resource string; any higher count is
                // formatted into the plural string.
                string message = count == 1
                    ? StringResources.Sync_RecoveredAttachment
                    : string.Format(StringResources.Sync_RecoveredAttachments, count);

                // The toast is shown on the UI thread without awaiting it. Its failures happen
                // asynchronously, so they are logged through this callback and not through the
                // surrounding catch.
                _application.InvokeOnUIAsync(() => new ToastNotification(message).Show()).SafeFireAndForget(ex =>
                {
                    Logger.LogError(ex, "Failed to show the recovered attachments toast");
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to report the recovered attachments");
            }
        }

        /// <summary>
        /// Wraps the re-check so a failure inside the sync handling task is logged instead of
        /// escaping. After ConfigureAwait(false) the rest of the method may run off the UI thread.
        /// </summary>
        private async Task InvalidateSupportedDataAfterSyncAsync()
        {
            try
            {
                await InvalidateSupportedData().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to invalidate supported data after sync");
            }
        }

        /// <summary>
        /// Offline-only projects hide the cloud sync button, and the sync text is re-evaluated
        /// along with it.
        /// </summary>
        private void InvalidateSyncButtonVisibility()
        {
            IsCloudSyncButtonVisible = !Storage.IsOfflineOnly;
            OnPropertyChanged(nameof(SyncText));
            OnPropertyChanged(nameof(IsSyncTextVisible));
        }

        /// <summary>
        /// Updates only the Search, Reports, Templates and Account items; other items are left as
        /// they are. Because one try wraps the whole loop, an exception from any case except
        /// Account stops the remaining items from being updated. Account failures are caught inside
        /// their own case so the loop can continue.
        /// </summary>
        private async Task InvalidateMenu()
        {
            try
            {
                foreach (var item in Menu)
                {
                    switch (item.Key)
                    {
                        case MenuItems.Search:
                            // Search is offered only when a project is open and the home screen is
                            // not the current screen.
                            item.IsVisible = Storage.IsInitialized && !(ViewHost.CurrentScreen is HomeScreenMessage);
                            break;

                        case MenuItems.Reports:
                            await InvalidateReportsItemVisibility(item);
                            break;

                        case MenuItems.Templates:
                            // With a project open, away from home, and the ManageTemplates
                            // permission, this item becomes the project editor entry. The same
                            // condition decides which screen ShowTemplatesScreen opens.
                            if (Storage.IsInitialized && !(ViewHost.CurrentScreen is HomeScreenMessage) && Storage.CurrentUser.HasPermission(Permissions.ManageTemplates))
                            {
                                item.Text = StringResources.Menu_ProjectEditor;
                                item.Icon = AppIcon.Template;
                            }
                            else
                            {
                                item.Text = StringResources.Menu_Templates;
                                item.Icon = AppIcon.Templates;
                            }
                            break;

                        case MenuItems.Account:
                            {
                                try
                                {
                                    // If the refresh yields no account, the item falls back to the
                                    // generic label and its description is cleared.
                                    UserAccount account = await _application.Ioc.Get<IAccountManager>().RefreshActiveUserAccount();
                                    item.Text = account?.FullName ?? StringResources.Account;
                                    item.Description = account?.Email;
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogError(ex, "Failed to update active account on menu");
                                }
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to invalidate menu");
            }
        }

        /// <summary>
        /// Guards against overlapping runs of InvalidateReportsItemVisibility while one of them is
        /// awaiting storage.
        /// </summary>
        private bool _invalidatingReports;
        /// <summary>
        /// Caches the last reports check per database for 15 seconds, so repeated menu refreshes do
        /// not query storage each time.
        /// </summary>
        private (string ProjectName, DateTime Timestamp, bool HasReports) _lastReportCheck;

        /// <summary>
        /// Skips the whole update while another run is in progress or when the home screen is
        /// current; in that case the item keeps its old visibility. For example, a check at 0 s for
        /// project A that finds filters caches true. A call for A at 10 s reuses that result, while
        /// a call at 20 s, or one for project B, queries storage again. When storage is not
        /// initialized the item is hidden and the cache is left unchanged.
        /// </summary>
        private async Task InvalidateReportsItemVisibility(MenuItem<MenuItems> reports)
        {
            if (_invalidatingReports)
                return;

            _invalidatingReports = true;

            if (reports != null && !(ViewHost.CurrentScreen is HomeScreenMessage))
            {
                bool visible = false;
                if (Storage.IsInitialized)
                {
                    TimeSpan timeSinceLast = DateTime.Now - _lastReportCheck.Timestamp;
                    if (Storage.ActiveDatabaseName == _lastReportCheck.ProjectName && timeSinceLast.TotalSeconds < 15)
                    {
                        visible = _lastReportCheck.HasReports;
                    }
                    else
                    {
                        // Saved quick filters are enough to show Reports; report templates are
                        // only queried when there are no filters.
                        var filters = await Storage.GetSettings<QuickFilter>("filters");
                        if (filters.Any())
                        {
                            visible = true;
                        }
                        else if (Storage.IsInitialized)
                        {
                            var reportTemplates = await Storage.GetSettings<ReportTemplate>("report_template");
                            if (reportTemplates.Any())
                                visible = true;
                        }
                        else
                        {
                            Logger.LogWarning("Database was no longer initialized after finding no quick filter results");
                        }

                        // The result is stored with the current database name and time, and the
                        // next cache check compares against them.
                        _lastReportCheck = (Storage.ActiveDatabaseName, DateTime.Now, visible);
                    }
                }

                reports.IsVisible = visible;
            }

            _invalidatingReports = false;
        }

        /// <summary>
        /// Does nothing unless storage is initialized. It then clears the title override and checks
        /// whether at least one geospatial trait exists.
        /// </summary>
        private async Task InvalidateSupportedData()
        {
            if (!Storage.IsInitialized)
                return;

            try
            {
                OverideTitle = null;

                // A limit of 1 is enough, because only whether any result exists is used.
                var results = await Storage.GetTraits(new TraitQuery() { DataType = DataType.GeoSpatial, Limit = 1 });
                SupportsGnssData = results.Any();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to invalidate supported data types. Storage initialized: {Storage.IsInitialized}");
            }

        }

        /// <summary>
        /// Refuses to open a second dialog while one is showing or waiting to show. The AfterHidden
        /// callback clears the field only when it still points to the dialog being hidden, so an
        /// older dialog cannot clear a newer one.
        /// </summary>
        private async Task ShowGnssConfiguration()
        {
            if ((_gnssMsg?.IsShowing ?? false) || (_gnssMsg?.IsShowRequested ?? false))
            {
                Logger.LogWarning("GNSS config dialog is already showing");
                return;
            }

            _gnssMsg = new GnssConfigurationMessage();
            _gnssMsg.AfterHidden(m =>
            {
                if (_gnssMsg == m)
                    _gnssMsg = null;

                return default;
            });

            await _gnssMsg.Show();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Subscribes to the storage events, which Dispose later removes, resolves the banner,
        /// registers for messenger messages, fills the menu and prepares the lazy HUD. The ViewHost
        /// is not created here; AttachViewPresenter does that.
        /// </summary>
        public MainViewModel(ViewHostWrapper viewHostWrapper, IApplication application, IViewModelLocator locator, ICommandManager commandManager, ISynchronizationController syncController, IProjectStorage storage, IAppSettings settings, ILoggerFactory loggerFactory, ILocations locations, Galsanex.Subscription.ILicenseFlowManager licenseFlowManager, IViewFactory viewFactory, IPlatformServices platformServices)
            : base(loggerFactory)
        {
            Storage = storage;

            Storage.Initialized += OnDataStorageInitialized;
            Storage.DataInserted += OnDataInserted;
            Storage.SyncCompleted += OnSyncCompleted;
            Storage.SyncStateChanged += OnSyncStateChanged;
            Storage.Closed += OnDataStorageClosed;
            Settings = settings;

            BannerViewModel = locator.GetViewModel<BannerViewModel>(ViewContext.Application, true);

            _application = application;
            _viewModelLocator = locator;
            _commandManager = commandManager;
            _syncController = syncController;
            _loggerFactory = loggerFactory;
            _locations = locations;
            _licenseFlowManager = licenseFlowManager;
            _viewFactory = viewFactory;
            _platformServices = platformServices;
            _viewHostWrapper = viewHostWrapper;

            // WeakReferenceMessenger keeps only a weak reference to this recipient. Working
            // messages update IsWorking, and back-navigation messages re-evaluate the back button.
            WeakReferenceMessenger.Default.Register<WorkingMessage>(this, (r, m) => WhenIsWorkingMessageReceived(m));
            WeakReferenceMessenger.Default.Register<BackNavigationArgs>(this, (r, m) => OnScreenViewModelInvalidated(m));

            // Fills Menu, which InvalidateMenu, InvalidateBack and SelectMenuItem all iterate.
            SetupMenu();

            _locationSourceHud = new Lazy<LocationSourceHudViewModel>(() =>
                new LocationSourceHudViewModel(
                    application.Ioc.Get<IGeolocationManager>(),
                    settings,
                    application.Ioc.Get<IGeometryMeasurements>(),
                    application,
                    _loggerFactory)
                .DisposeWith(this));
        }

        #endregion

        #region Methods - Navigation

        // Invoked when Messenger receives this message
        private void OnScreenViewModelInvalidated(BackNavigationArgs obj)
        {
            InvalidateBack();
        }

        /// <summary>
        /// Runs on the UI thread. It first refreshes the command states and then fixes the menu
        /// highlight. Deeper than the root and away from home, every item except the selected one
        /// is cleared, and Account is always cleared. At the root with home current, only Home is
        /// highlighted. Otherwise the selected item loses its highlight.
        /// </summary>
        private void InvalidateBack() // For a button on the header that goes back.
        {
            _application.InvokeOnUI(() =>
            {
                // Before the back command has been created, a general requery through the command
                // manager is used instead.
                if (_navigateBackCommand != null)
                    _navigateBackCommand.InvalidateCanExecute();
                else
                    _commandManager.InvalidateRequerySuggested();
                _showMainMenuCommand.InvalidateCanExecute();

                if (ViewHost.ViewStackCount > 1 && ViewHost.CurrentScreen != _homeScreenMessage)
                {
                    foreach (var item in Menu)
                    {
                        if (!Equals(item, SelectedMenuItem) || item.Key == MenuItems.Account)
                            item.IsSelected = false;
                    }
                }
                else if (ViewHost.ViewStackCount <= 1 && ViewHost.CurrentScreen == _homeScreenMessage && _homeScreenMessage != null)
                {
                    foreach (var item in Menu)
                    {
                        item.IsSelected = item.Key == MenuItems.Home;
                    }
                }
                else if (SelectedMenuItem != null)
                {
                    SelectedMenuItem.IsSelected = false;
                }

                // Re-queried again after the selection changes above, which may have changed the
                // state it depends on.
                if (_navigateBackCommand != null)
                    _navigateBackCommand.InvalidateCanExecute();
            });

        }

        /// <summary>
        /// When the view host's back command changes state, the header state is refreshed right
        /// away and the menu is rebuilt on the thread pool, with failures logged.
        /// </summary>
        private void OnNavigateBackCanExecuteChanged(object sender, EventArgs e)
        {
            InvalidateBack();
            Task.Run(InvalidateMenu).SafeFireAndForget(ex =>
            {
                Logger.LogError(ex, "Failed to invalidate menu");
            });
        }

        private void OnInvalidateTitle(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(Title));
        }

        /// <summary>
        /// The order of adding sets the display order. Reports and Search start hidden until
        /// InvalidateMenu decides whether to show them.
        /// </summary>
        private void SetupMenu()
        {

            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Account, StringResources.Account, AppIcon.User, false, true));
            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Home, StringResources.Projects, AppIcon.Suitcase));
            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Templates, StringResources.Templates, AppIcon.Templates));
            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Setup, StringResources.Settings, AppIcon.Settings));
            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Help, StringResources.About, AppIcon.HelpAndInformation));

            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Reports, StringResources.Reports, AppIcon.Layout)
            {
                IsVisible = false
            });

            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Search, StringResources.Search, AppIcon.Magnifier)
            {
                IsVisible = false
            });

            foreach (var item in Menu.OfType<MenuItem<MenuItems>>())
            {
                SetMenuItemColor(item);
            }
        }
        /// <summary>
        /// Assigns the normal, roll-over and pressed colors for each key; any key not listed keeps
        /// the item's defaults.
        /// </summary>
        private static void SetMenuItemColor(MenuItem<MenuItems> item)
        {
            switch (item.Key)
            {
                case MenuItems.Home:
                    item.Color = "#2BB673";
                    item.RollOverColor = "#1AE281";
                    item.PressedColor = "#1AE281";
                    break;
                case MenuItems.Setup:
                    item.Color = "#1E88E5";
                    item.RollOverColor = "#2196F3";
                    item.PressedColor = "#2196F3";
                    break;
                case MenuItems.Search:
                    item.Color = "#B7D433";
                    item.RollOverColor = "#C6ED17";
                    item.PressedColor = "#C6ED17";
                    break;
                case MenuItems.New:
                case MenuItems.Help:
                    item.Color = "#FF8500";
                    item.RollOverColor = "#FFA300";
                    item.PressedColor = "#FFA300";
                    break;
                case MenuItems.Account:
                    item.Color = "#47C8F5";
                    item.RollOverColor = "#89E1FF";
                    item.PressedColor = "#89E1FF";
                    break;
                case MenuItems.Reports:
                case MenuItems.Templates:
                    item.Color = "#FFC520";
                    item.RollOverColor = "#FFE139";
                    item.PressedColor = "#FFE139";
                    break;
            }
        }

        /// <summary>
        /// Async void bridge from the menu item's selection callback to the Task-returning
        /// SelectMenuItem.
        /// </summary>
        private async void OnMenuItemSelected(IMenuItem<MenuItems> item)
        {
            var key= item.Key;
            await SelectMenuItem(key).ConfigureAwait(false);
        }

        /// <summary>
        /// Highlights the matching item and sets it as SelectedMenuItem, which pushes it onto the
        /// history. It then closes the menu and returns the task that opens the screen for the key.
        /// A key with no case here throws ArgumentOutOfRangeException.
        /// </summary>
        private Task SelectMenuItem(MenuItems key)
        {
            // First pass, deselect any explicitly selected menu item
            foreach (var item in Menu)
            {
                if (item.Key != key)
                {
                    item.IsSelected = false;
                    continue;
                }

                item.IsSelected = true;

                SelectedMenuItem = item;
            }

            IsMenuVisible = false;

            switch (key)
            {
                case MenuItems.Home:
                    return ShowHomeScreen();
                case MenuItems.Setup:
                    return ShowSettingsScreen();
                case MenuItems.About:
                    return ShowAboutScreen();
                case MenuItems.Search:
                    return ShowSearchScreen();
                case MenuItems.New:
                    return ShowNewScreen();
                case MenuItems.Reports:
                    return ShowReportsScreen();
                case MenuItems.Templates:
                    return ShowTemplatesScreen();
                case MenuItems.Account:
                    return ShowUserAccountMenuScreen();
                case MenuItems.Help:
                    return ShowHelpScreen();

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private async Task ShowHelpScreen()
        {
            var item = new AboutMessage();
            await item.Show();
        }

        /// <summary>
        /// Does nothing if the template manager is already current. With a project open, away from
        /// home, and permission to manage templates, it exports the open project's template into
        /// the designer; otherwise it opens the template manager.
        /// </summary>
        private async Task ShowTemplatesScreen()
        {
            if (ViewHost.CurrentScreen is TemplateManagerMessage)
            {
                // No need to show the screen because it is already.
                return;
            }

            else if (Storage.IsInitialized && !(ViewHost.CurrentScreen is HomeScreenMessage) && Storage.CurrentUser.HasPermission(Permissions.ManageTemplates))
            {
                Logger.LogInformation("Project was already opened when templates menu item was selected.");

                var template = await Storage.ExportTemplate();
                var item = new TemplateDesignerMessage(template, Storage.StorageInfo);
                await item.Show();
            }
            else
            {
                var item = new TemplateManagerMessage();
                await item.Show();
            }
        }

        private async Task ShowReportsScreen()
        {
            var item = new SavedReportsMessage();
            await item.Show().ConfigureAwait(false);
        }

        /// <summary>
        /// Shows a progress indicator while the root record types load on the thread pool, then
        /// opens the type selector. When the user picks a type, an edit screen opens, and closing
        /// it reopens the selector; this repeats until the selector is closed without a choice. At
        /// that point the selection is cleared if it carries the New icon.
        /// </summary>
        private async Task ShowNewScreen()
        {
            var busy = await ProgressMessage.ShowAsync().ConfigureAwait(false);
            var forms = await Task.Run(async () =>
            {
                return await Storage.GetRootRecordTypes();
            });

            await busy.Hide().ConfigureAwait(false);

            var item = new RecordTypeSelectorMessage(forms.ToList(), isAddingRelationship: false) { AllowTemplateEditing = true };
            item.AfterHidden(async m =>
            {
                if (m.Selected != null)
                {
                    var em = new EditRecordMessage(m.Selected, null);
                    em.AfterHidden(async msg =>
                    {
                        await ShowNewScreen().ConfigureAwait(false);
                    });
                    await em.Show().ConfigureAwait(false);
                }
                else if (SelectedMenuItem?.Icon == AppIcon.New)
                {
                    SelectedMenuItem = null;
                }
            });
            await item.Show().ConfigureAwait(false);
        }

        /// <summary>
        /// The current search screen is reused instead of opening a second one.
        /// </summary>
        private Task ShowSearchScreen()
        {
            // If the search screen is already showing then there is no need to create another instance of it.
            if (ViewHost.CurrentScreen is SearchScreenMessage)
                return Task.CompletedTask;

            var item = new SearchScreenMessage();
            return item.Show();
        }

        private Task ShowAboutScreen()
        {
            var item = new AboutMessage();
            return item.Show();
        }

        private Task ShowSettingsScreen()
        {
            var item = new SettingsMenuMessage();
            return item.Show();
        }

        private Task ShowUserAccountMenuScreen()
        {
            return _application.Ioc.Get<INotificationService>().ShowUserAccountMenu();
        }

        /// <summary>
        /// The first call only creates the home message. Later calls first ask the host to navigate
        /// home and stop if that fails. If home is still not current, a message stuck in the
        /// showing state is hidden and then shown again. The main view context is cleaned at the
        /// end.
        /// </summary>
        private async Task ShowHomeScreen()
        {
            if (_homeScreenMessage == null)
            {
                _homeScreenMessage = new HomeScreenMessage
                {
                    NewInstance = false,
                    Type = ScreenRequestType.NavigateTo,
                    Animation = AnimationType.Slide,
                };
            }
            else if (!await ViewHost.NavigateHome().ConfigureAwait(false))
            {
                return;
            }

            if (ViewHost.CurrentScreen != _homeScreenMessage)
            {
                if (_homeScreenMessage.IsShowing)
                {
                    Logger.LogWarning("Manual re-show of home screen required");
                    await _homeScreenMessage.Hide().ConfigureAwait(false);
                }

                await _homeScreenMessage.Show().ConfigureAwait(false);
            }

            await CleanMainViewContext();
        }

        #endregion Methods - Navigation

        #region Methods - Commands

        private bool CanNavigateBack()
        {
            // Prevent navigating back when the menu is visible. This can happen from the weird way that Android manages the hardware back key.
            if (IsMenuVisible)
                return false;

            // If we are on the home screen then the back key should not function.
            if (ViewHost.ViewStackCount <= 2 && ViewHost.CurrentScreen is HomeScreenMessage)
                return false;

            // If the view stack is empty then check if the current screen wants to handle the back navigation
            if (ViewHost.ViewStackCount <= 1)
            {
                // At the root, back is allowed only when the screen's view model implements
                // IScreenViewModel and agrees.
                var vm = ViewHost.CurrentScreen?.GetViewModel() as IScreenViewModel;
                return vm is not null && vm.CanNavigateBack();
            }

            // Default to check with the view stack command.
            return ViewHost.NavigateBackCommand.CanExecute(null);
        }

        /// <summary>
        /// Runs the host's back command, cleans the main view context if the stack is back at the
        /// root, and refreshes the header when no further back step is possible.
        /// </summary>
        private async Task NavigateBack()
        {
            // Default back button
            Logger.LogInformation("Navigating back from " + ViewHost.CurrentScreen.GetViewModelType()?.Name);
            ViewHost.NavigateBackCommand.Execute(null);

            // Close main view-context sessions if there are no messages on the top of the stack.
            await CleanMainViewContext();

            if (!CanNavigateBack())
                InvalidateBack();
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this cleans when the stack holds at most one
        /// view, or at most two views with home on top. For example, two views with home on top
        /// cleans, but two views with search on top does not.
        /// </summary>
        private async Task CleanMainViewContext()
        {
            // Close main view-context sessions if there are no messages on the top of the stack.
            if (ViewHost.ViewStackCount <= 1 || ViewHost.ViewStackCount <= 2 && ViewHost.CurrentScreen is HomeScreenMessage)
                ViewContextHub.CleanViewContext(this, ViewContext.CleanOnMain);
        }

        /// <summary>
        /// Toggling the menu calls InvalidateBack through the IsMenuVisible setter.
        /// </summary>
        private void ShowMainMenu()
        {
            IsMenuVisible = !IsMenuVisible;
        }

        /// <summary>
        /// The menu cannot be opened while the current screen is indefinite, blocks navigation, or
        /// while a notification is visible.
        /// </summary>
        private bool CanShowMainMenu()
        {
            if (ViewHost.HasView)
            {
                var message = ViewHost.CurrentScreen;
                if (message != null)
                {
                    if (message.Type == ScreenRequestType.Indefinite)
                        return false;

                    if (message.IsNavigationPrevented)
                        return false;
                }
            }

            if (ViewHost.IsNotificationVisible)
                return false;

            return true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The value is read from the static WorkingMessage.IsWorking; the msg argument is not
        /// used.
        /// </summary>
        private void WhenIsWorkingMessageReceived(WorkingMessage msg)
        {
            IsWorking = WorkingMessage.IsWorking;
        }

        /// <summary>
        /// Screen changes may be raised away from the UI thread, so the title and back refresh are
        /// marshalled onto it.
        /// </summary>
        private void WhenScreenChanges(object sender, EventArgs e)
        {
            _application.BeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(Title));
                InvalidateBack();
            });
        }

        #endregion

        #region Dispose
        /// <summary>
        /// Detaching the presenter disposes the host and the navigation handler, and every storage
        /// subscription made in the constructor is removed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                Logger.LogDebug("Cleaning up main view model");

                AttachViewPresenter(null);

                ViewHost.ScreenChanged -= WhenScreenChanges;
                ViewHost.InvalidateTitle -= OnInvalidateTitle;
                ViewHost.NavigateBackCommand.CanExecuteChanged -= OnNavigateBackCanExecuteChanged;

                Storage.Initialized -= OnDataStorageInitialized;
                Storage.DataInserted -= OnDataInserted;
                Storage.SyncCompleted -= OnSyncCompleted;
                Storage.SyncStateChanged -= OnSyncStateChanged;
                Storage.Closed -= OnDataStorageClosed;
            }
        }

        #endregion

        #region Startup Method

        /// <summary>
        /// The order matters: folders are created, the home screen is shown (which needs an
        /// attached ViewHost), and the loading status is reported before the license flow starts.
        /// App start is tracked only once that flow finishes.
        /// </summary>
        public async Task LoadAsync()
        {
            await EnsureFileLocationsExist();

            await ShowHomeScreen();

            RaiseLoadingStatusUpdate(StringResources.Main_ValidatingLicense);

            await _licenseFlowManager.RunStartupFlowAsync();

            AnalyticsWrapper.TrackAppStart();
        }

        /// <summary>
        /// Creates any missing directory synchronously and returns a completed task.
        /// </summary>
        private Task EnsureFileLocationsExist()
        {
            if (!Directory.Exists(_locations.LocalUserProjectDatabasesRoot))
            {
                Logger.LogInformation($"Creating {_locations.LocalUserProjectDatabasesRoot}");
                Directory.CreateDirectory(_locations.LocalUserProjectDatabasesRoot);
            }

            if (!Directory.Exists(_locations.SettingsDirectory))
            {
                Logger.LogInformation($"Creating {_locations.SettingsDirectory}");
                Directory.CreateDirectory(_locations.SettingsDirectory);
            }

            return Task.CompletedTask;
        }

        #endregion

        #region Load Status

        /// <summary>
        /// Raised with status text during startup, for example while the license is being
        /// validated.
        /// </summary>
        public event EventHandler<LoadingStatusEventArgs> LoadingStatusUpdate;

        /// <summary>
        /// Wraps the text in LoadingStatusEventArgs and logs it at debug level before raising the
        /// event.
        /// </summary>
        protected virtual void RaiseLoadingStatusUpdate(string e)
        {
            Logger.LogDebug($"MAIN LOAD: {e}");
            this.LoadingStatusUpdate?.Invoke(this, new LoadingStatusEventArgs(e));
        }

        protected virtual void RaiseLoadingStatusUpdate(LoadingStatusEventArgs e)
        {
            Logger.LogDebug(e.Status);
            this.LoadingStatusUpdate?.Invoke(this, e);
        }

        #endregion

        /// <summary>
        /// Disposes the current host and unhooks its events, then disposes the navigation handler.
        /// A null presenter stops there, and the property keeps the disposed host. Otherwise a new
        /// host is created and subscribed, a new navigation handler is built for it, and it is
        /// stored in the shared wrapper.
        /// </summary>
        public void AttachViewPresenter(IViewPresenter viewPresenter)
        {
            if (ViewHost != null)
            {
                ViewHost.TryDispose();
                ViewHost.ScreenChanged -= WhenScreenChanges;
                ViewHost.InvalidateTitle -= OnInvalidateTitle;
                ViewHost.NavigateBackCommand.CanExecuteChanged -= OnNavigateBackCanExecuteChanged;
            }

            _viewNavigationHandler?.TryDispose();

            if (viewPresenter == null)
                return;

            ViewHost = new ViewHost(_viewFactory, viewPresenter, _viewModelLocator, new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<ViewHost>()), _application);
            ViewHost.ScreenChanged += WhenScreenChanges;
            ViewHost.InvalidateTitle += OnInvalidateTitle;
            ViewHost.NavigateBackCommand.CanExecuteChanged += OnNavigateBackCanExecuteChanged;
            _viewNavigationHandler = new ViewNavigationHandler(ViewHost, _viewModelLocator, _loggerFactory);
            _viewHostWrapper.ViewHost = ViewHost;
        }
    }
}
