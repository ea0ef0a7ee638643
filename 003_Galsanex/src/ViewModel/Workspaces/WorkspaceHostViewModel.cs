using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Workspaces
{
    /// <summary>
    /// Besides being a screen, the class serves as the workspace host that its tabs receive as
    /// "this". It is also the selector that switches tabs, the holder of shared filter options and
    /// the source of cloud sync status.
    /// </summary>
    public class WorkspaceHostViewModel : ScreenViewModel<WorkspaceHostMessage>, IWorkspaceHost, ISelectableWorkspace, INotifyPropertyChanged, ISharedFilterOptions, ICloudSyncStatus
    {
        private readonly IImportService _importService;
        private readonly IAccountManager _accountManager;
        private readonly IReferenceLayerManager _referenceLayerManager;
        /// <summary>
        /// The four optional services below are held as nullable. The shortcut code checks the
        /// store and the capture service for null: it falls back to an empty shortcut set, skips
        /// saving, or skips quick capture.
        /// </summary>
        private readonly IShortcutCaptureService? _shortcutCaptureService;
        private readonly IShortcutStore? _shortcutStore;
        private readonly IGeolocationManager _geoLocationManager;
        private readonly IUserAccessService? _userAccessService;
        /// <summary>
        /// Set after the first LoadShortcutsAsync in OnShow, so later shows of the same screen keep
        /// the in-memory shortcut set and do not reload it.
        /// </summary>
        private bool shortcutsLoaded;
        /// <summary>
        /// The most recent quick-capture banner. It is dismissed before a new one is shown, so at
        /// most one capture banner from this host stays open.
        /// </summary>
        private BannerNotification? activeQuickCaptureBanner;
        /// <summary>
        /// A one-slot holder for the action to run when the coachmark closes. It is claimed with
        /// Interlocked.CompareExchange and taken with Interlocked.Exchange, so the action runs at
        /// most once and a second claim fails while one is pending.
        /// </summary>
        private Func<Task>? pendingCoachmarkAction;
        private SearchViewModel? _activeSearchViewModel;
        private AsyncRelayCommand? _addNewDataCommand;
        private Lazy<WorkspaceCalendarViewModel>? _calendarViewModel;
        private WorkspaceTabViewModel? _currentWorkspace;
        private AsyncRelayCommand? _deleteCommand;
        private AsyncRelayCommand? _generateReportCommand;
        private RecordViewModel? _origin;
        private ContextualRecordTypesViewModel? _contextualRecordTypes;
        /// <summary>
        /// Starts as an empty array, is replaced by the list built in LoadWorkspaces, and is set to
        /// null by Dispose.
        /// </summary>
        private IReadOnlyCollection<WorkspaceTabViewModel> _selectableWorkspaces;
        private WorkspaceType[]? _workspaces;
        /// <summary>
        /// The message passed to OnShow. IWorkspaceHost.Message and OnDeleted use it before the
        /// screen's own Message, and LoadWorkspaces reads its DefaultWorkspace.
        /// </summary>
        private IWorkspaceMessage? _currentMessage;
        private IDiskSpaceService _diskSpaceService;
        /// <summary>
        /// The in-memory shortcut set. Every change is saved through the shortcut store and pushed
        /// to the strip with Shortcuts.RebuildAsync.
        /// </summary>
        private Shortcuts _shortcutIds = new Shortcuts();
        /// <summary>
        /// Starts true, so the view shows the loading state until the first OnShow finishes Load.
        /// </summary>
        private bool _isLoading = true;
        private bool _showEditButton = true;
        /// <summary>
        /// The stored flag written by the ShowAddButton setter. The ShowAddButton getter does not
        /// return it directly; it reaches the result through CanAddNewData and
        /// IsShortcutsStripVisible, which both read it.
        /// </summary>
        private bool _showAddButton = true;

        /// <summary>
        /// Each instance gets its own context name by appending a new Guid. The context is cleaned
        /// in the finally block of Dispose.
        /// </summary>
        public ViewContext ViewContext { get; } = new(nameof(WorkspaceHostViewModel) + Guid.NewGuid());
        public CoachmarkViewModel Coachmark { get; } = new();

        /// <summary>
        /// The constructor subscribes to the coachmark, app settings and storage events. Dispose
        /// removes the same subscriptions.
        /// </summary>
        public WorkspaceHostViewModel(
            IProjectStorage storage,
            IApplication app,
            IAppSettings appSettings,
            IImportService importService,
            ILogger logger,
            IAccountManager accountManager,
            IReferenceLayerManager referenceLayerManager,
            IDiskSpaceService diskSpaceService,
            IShortcutCaptureService shortcutCaptureService,
            IShortcutStore shortcutStore,
            IGeolocationManager geoLocationManager,
            IUserAccessService userAccessService)
            : base(logger)
        {
            _importService = importService;
            _accountManager = accountManager;
            this._referenceLayerManager = referenceLayerManager;
            this._diskSpaceService = diskSpaceService;
            _shortcutCaptureService = shortcutCaptureService;
            _shortcutStore = shortcutStore;
            _geoLocationManager = geoLocationManager;
            _userAccessService = userAccessService;
            Storage = storage;
            // The strip gets callbacks that lead back into this host, so the host alone changes
            // and saves _shortcutIds. Tap runs quick capture or the add flow, the menu actions
            // toggle pin or quick capture or remove the shortcut, and SaveCollapsedAsync saves the
            // collapsed state to app settings.
            Shortcuts = new ShortcutsViewModel(storage, app, geoLocationManager, new ShortcutItemActions
            {
                Tap = HandleShortcutTapAsync,
                TogglePin = item => ToggleShortcutPinnedAsync(item.RecordType),
                ToggleQuickCapture = item => ToggleShortcutQuickCaptureAsync(item.RecordType),
                Remove = item => RemoveShortcutAsync(item.RecordType),
                LongPress = item =>
                {
                    // A long press changes no state. It only raises ShortcutMenuRequested and
                    // returns an already completed task.
                    ShortcutMenuRequested?.Invoke(this, item);
                    return Task.CompletedTask;
                }
            }, SaveCollapsedAsync);
            // When the coachmark closes, OnCoachmarkDismissed clears the highlight and runs any
            // action waiting in pendingCoachmarkAction.
            Coachmark.Dismissed += OnCoachmarkDismissed;
            App = app;
            AppSettings = appSettings;
            AppSettings.SettingsChanged += OnAppSettingsChanged;
            Storage.SyncCompleted += OnSyncCompleted;
            Storage.DataDeleted += OnStorageDataDeleted;
            Storage.Closed += OnStorageClosed;
            // The sync status view model wraps the same storage and is disposed in Dispose.
            SyncStatus = new CloudSyncStatusViewModel(Storage);
            // Starts empty rather than null, so the count and visibility getters can read it
            // before LoadWorkspaces runs.
            SelectableWorkspaces = Array.Empty<WorkspaceTabViewModel>();
            RecordDetails = new RecordDetailsScreenViewModel(app, storage, logger);
            SharedFilterOptions = new FilterOptionsViewModel(storage, app, logger);
        }

        #region Sync

        public CloudSyncStatusViewModel SyncStatus { get; }

        #endregion

        #region Search 

        /// <summary>
        /// On first read, the getter adopts the current tab's search model through the setter,
        /// which also hooks its handlers. If the current tab cannot be searched, the getter returns
        /// the first searchable tab's model but does not store it.
        /// </summary>
        public SearchViewModel? ActiveSearchViewModel
        {
            get
            {
                if (_activeSearchViewModel is not null)
                {
                    return _activeSearchViewModel;
                }

                if (CurrentWorkspace is ISearchableWorkspace currentWorkspace)
                {
                    // Assigning through the property, not the field, subscribes the filter,
                    // property and selection handlers before the stored value is returned.
                    ActiveSearchViewModel = currentWorkspace.SearchViewModel;
                    return _activeSearchViewModel;
                }

                // This fallback is not stored, so IsActiveSearchTabVisible, which reads the field,
                // stays false in this case.
                return SelectableWorkspaces?.OfType<ISearchableWorkspace>().FirstOrDefault()?.SearchViewModel;
            }

            set
            {
                // The old value is captured before SetProperty, so its three handlers can be
                // removed and the same three added to the new model.
                var old = _activeSearchViewModel;
                if (SetProperty(ref _activeSearchViewModel, value))
                {
                    if (old != null)
                    {
                        old.FilterOptions.PropertyChanged -= OnFilterOptionsPropertyChanged;
                        old.PropertyChanged -= OnActiveSearchViewModelPropertyChanged;
                        old.SelectionViewModel.PropertyChanged -= OnSearchSelectionPropertyChanged;
                    }

                    if (value != null)
                    {
                        value.FilterOptions.PropertyChanged += OnFilterOptionsPropertyChanged;
                        value.PropertyChanged += OnActiveSearchViewModelPropertyChanged;
                        value.SelectionViewModel.PropertyChanged += OnSearchSelectionPropertyChanged;
                    }

                    // ShowFilters and IsActiveSearchTabVisible both depend on which search model
                    // is active, so the view is told to re-read them whenever it changes.
                    OnPropertyChanged(nameof(ShowFilters));
                    OnPropertyChanged(nameof(IsActiveSearchTabVisible));
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Built on first access. CanAddNewData is its CanExecute check.
        /// </summary>
        public AsyncRelayCommand AddNewDataCommand => _addNewDataCommand ??= new AsyncRelayCommand(AddNewData, CanAddNewData);
        public WorkspaceCalendarViewModel? CalendarViewModel => _calendarViewModel?.Value;
        public WorkspaceTabViewModel? CurrentWorkspace
        {
            get => _currentWorkspace;
            // The setter fires and forgets SetCurrentWorkspace and logs any failure. The backing
            // field and CurrentWorkspace notifications update before that method's first await;
            // the tab's OnShow finishes later.
            set => SetCurrentWorkspace(value).SafeFireAndForget(Logger);
        }
        public AsyncRelayCommand GenerateReportCommand => _generateReportCommand ??= new AsyncRelayCommand(ShowGenerateReport);
        /// <summary>
        /// For example, two tabs give true and one tab gives false. A null collection compares as
        /// false.
        /// </summary>
        public bool HasMultipleSelectableWorkspaces => SelectableWorkspaces?.Count > 1;
        /// <summary>
        /// With no origin record, the header falls back to the storage's active database name.
        /// </summary>
        public string Header => Origin?.Name ?? Storage.ActiveDatabaseName;
        public bool IsActiveSearchTabVisible => _activeSearchViewModel != null && CurrentWorkspace is ISearchableWorkspace ws && ws.SearchViewModel == _activeSearchViewModel;
        public bool IsCleaned { get; set; }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsMapVisible => CurrentWorkspace?.Type == WorkspaceType.Map;

        public bool IsShortcutsStripVisible
        {
            get
            {
                // All three must hold: the stored add flag is on, the current tab is Map or List,
                // and the app setting is not explicitly false. A missing setting or missing
                // options count as showing the strip.
                if (_showAddButton && (CurrentWorkspace?.Type == WorkspaceType.Map || CurrentWorkspace?.Type == WorkspaceType.List) && AppSettings?.MapCustomizationOptions?.ShowShortcuts != false)
                {
                    return true;
                }

                return false;
            }
        }

        public bool IsTabStripVisible
        {
            get
            {
                if (!HasMultipleSelectableWorkspaces) return false;
                if (MapViewModel?.IsMappingActive ?? false) return false; // Don't show the tab strip when in mapping mode
                return true;
            }
        }

        /// <summary>
        /// The first Map tab, or null when no Map tab was built. A map-only property such as
        /// IsMappingActive reads as absent in that case.
        /// </summary>
        public WorkspaceMapViewModel? MapViewModel
        {
            get { return SelectableWorkspaces?.OfType<WorkspaceMapViewModel>().FirstOrDefault(); }
        }

        public bool ShowAddButton
        {
            // Setting stores the flag, while reading combines three checks: the current tab's own
            // permission, CanAddNewData (which includes the stored flag), and whether the active
            // search tab has selected items.
            get
            {
                if (CurrentWorkspace?.ShowAddButton != true) return false; // Workspace doesn't allow editing
                if (!CanAddNewData()) return false; // User doesn't have permissions
                if (ActiveSearchViewModel?.SelectionViewModel.HasSelectedItems == true && CurrentWorkspace is WorkspaceSearchViewModel w && w.SearchViewModel == ActiveSearchViewModel) return false; // Selecting records for some other operation
                return true;
            }
            set
            {
                // The strip's visibility reads the same flag, so it is raised only when the flag
                // actually changes.
                if (SetProperty(ref _showAddButton, value))
                {
                    OnPropertyChanged(nameof(IsShortcutsStripVisible));
                }
            }
        }

        public bool ShowEditButton
        {
            get { return _showEditButton; }
            set
            {
                SetProperty(ref _showEditButton, value);
            }
        }

        public bool ShowFilters
        {
            get
            {
                // Filters show only when an active search model exists, the current tab can be
                // searched, and that model reports active filters.
                if (ActiveSearchViewModel == null) return false;
                if (CurrentWorkspace is not ISearchableWorkspace) return false;
                return ActiveSearchViewModel.FilterOptions.HasFilters;
            }
        }

        public bool ShowSearchOptions
        {
            get
            {
                var currentWorkspace = CurrentWorkspace;

                // Tabs that cannot be searched never show search options. Otherwise the tab
                // decides.
                if (currentWorkspace is not ISearchableWorkspace searchable)
                {
                    return false;
                }

                return searchable.ShowSearchOptions;
            }
        }

        /// <summary>
        /// Mirrors IsTabStripVisible: more than one tab, and not in map mapping mode.
        /// </summary>
        public bool ShowSelectableWorkspaces => SelectableWorkspaces?.Count > 1 && MapViewModel?.IsMappingActive != true;
        /// <summary>
        /// Set by LoadWorkspaces to the tab first shown. Back navigation returns to it before
        /// leaving the screen.
        /// </summary>
        public WorkspaceTabViewModel? StartWorkspace { get; private set; }
        public WorkspaceType[]? Workspaces
        {
            get => _workspaces;
            set => SetProperty(ref _workspaces, value);
        }
        protected Record? Record => Origin?.Record;
        /// <summary>
        /// Notifications are raised only when the new collection is non-empty. Assigning an empty
        /// list updates the field quietly.
        /// </summary>
        public IReadOnlyCollection<WorkspaceTabViewModel> SelectableWorkspaces
        {
            get => _selectableWorkspaces;
            private set
            {
                if (SetProperty(ref _selectableWorkspaces, value) && value != null)
                {
                    if (value.Count > 0)
                    {
                        OnPropertyChanged(nameof(ActiveSearchViewModel));
                        OnPropertyChanged(nameof(WorkspaceCount));
                    }
                }
            }
        }

        public int WorkspaceCount => SelectableWorkspaces?.Count ?? 0;
        public ICommand DeleteCommand => _deleteCommand ??= new AsyncRelayCommand(Delete);
        /// <summary>
        /// With no origin record, this fixed color string is used.
        /// </summary>
        public string Color => Origin?.Color ?? "#CC6600";

        private bool _showDefaultToolbarOptions = true;
        public bool ShowDefaultToolbarOptions
        {
            get => _showDefaultToolbarOptions;
            set => SetProperty(ref _showDefaultToolbarOptions, value);
        }
        #endregion

        public FilterOptionsViewModel SharedFilterOptions { get; }

        /// <summary>
        /// The explicit cast means a workspace that is not a WorkspaceTabViewModel throws
        /// InvalidCastException. A null workspace passes through as null.
        /// </summary>
        Task ISelectableWorkspace.SetCurrentWorkspace(WorkspaceTypeViewModel workspace)
        {
            Logger.LogDebug($"Updating selected workspace from {CurrentWorkspace?.Type} to {workspace?.Type}");
            return SetCurrentWorkspace((WorkspaceTabViewModel?)workspace);
        }

        public void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Every CurrentWorkspace change, whether from SetCurrentWorkspace or raised by hand in
        /// LoadWorkspaces, fans out to the properties that depend on the current tab, so callers
        /// need not raise them one by one.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.PropertyName is nameof(CurrentWorkspace))
            {
                OnPropertyChanged(nameof(ShowSelectableWorkspaces));
                OnPropertyChanged(nameof(HasMultipleSelectableWorkspaces));
                OnPropertyChanged(nameof(IsTabStripVisible));
                OnPropertyChanged(nameof(Color));
                OnPropertyChanged(nameof(Header));
                OnPropertyChanged(nameof(ShowAddButton));
                OnPropertyChanged(nameof(ShowSearchOptions));
                OnPropertyChanged(nameof(ActiveSearchViewModel));
                OnPropertyChanged(nameof(IsShortcutsStripVisible));
            }
        }

        #region Properties

        public IProjectStorage Storage { get; }
        public IApplication App { get; }
        public IAppSettings AppSettings { get; }

        /// <summary>
        /// The Updated handler moves from the old record view model to the new one. Header and
        /// Color are raised because both fall back to storage values when Origin is null.
        /// </summary>
        public RecordViewModel? Origin
        {
            get { return _origin; }
            set
            {
                var oldValue = _origin;
                if (SetProperty(ref _origin, value))
                {
                    if (oldValue != null)
                    {
                        oldValue.Updated -= OnOriginUpdated;
                    }

                    OnPropertyChanged(nameof(Header));
                    OnPropertyChanged(nameof(Color));

                    if (value != null)
                    {
                        value.Updated += OnOriginUpdated;
                    }
                }
            }
        }

        /// <summary>
        /// The setter moves all three event handlers between instances. It does not dispose the old
        /// instance; Load does that before assigning a new one.
        /// </summary>
        public ContextualRecordTypesViewModel? ContextualRecordTypes
        {
            get => _contextualRecordTypes;
            private set
            {
                var oldValue = _contextualRecordTypes;
                if (SetProperty(ref _contextualRecordTypes, value))
                {
                    if (oldValue != null)
                    {
                        oldValue.RecordTypeSelectionCompleted -= OnRecordTypeSelectionCompleted;
                        oldValue.ShortcutRecordTypeSelected -= OnContextualShortcutSelected;
                        oldValue.RecordCreated -= OnContextualRecordCreated;
                    }

                    if (value != null)
                    {
                        value.RecordTypeSelectionCompleted += OnRecordTypeSelectionCompleted;
                        value.ShortcutRecordTypeSelected += OnContextualShortcutSelected;
                        value.RecordCreated += OnContextualRecordCreated;
                    }
                }
            }
        }

        public RecordDetailsScreenViewModel RecordDetails { get; }

        public ShortcutsViewModel Shortcuts { get; }

        /// <summary>
        /// Raised when the user long-presses a shortcut, asking the
        /// shortcuts strip to show its options menu anchored on the item.
        /// </summary>
        public event EventHandler<ShortcutItem>? ShortcutMenuRequested;

        WorkspaceTypeViewModel? ISelectableWorkspace.CurrentWorkspace => CurrentWorkspace;

        /// <summary>
        /// The current tab's search model is tried first, Search tab before Map tab. Without one,
        /// the report covers the project as a whole or the origin record alone.
        /// </summary>
        public async Task ShowGenerateReport()
        {
            if (CurrentWorkspace is WorkspaceSearchViewModel { SearchViewModel: { } searchViewModel })
            {
                await searchViewModel.GenerateReport();
            }
            else if (CurrentWorkspace is WorkspaceMapViewModel { SearchViewModel: { } mapSearchViewModel })
            {
                await mapSearchViewModel.GenerateReport();
            }
            else
            {
                // When Origin is null, we're on the project level and need to generate the report without an origin record
                if (Origin is null)
                {
                    Logger.LogWarning($"No search view model found to export from {CurrentWorkspace?.Type}");
                    // At project level, the message gets a fresh report template whose path is the
                    // default report path.
                    var generateMsg = new GenerateQuickReportMessage(new ReportTemplate { Path = ReportGenerationPath.CreateDefaultReport() });
                    await generateMsg.Show();
                }
                else
                {
                    // The origin's record type and its single record are passed as the selection
                    // to report on.
                    await RecordMultiSelectViewModel.ShowGenerateReport(Origin.RecordType, Storage, true, [Record]);
                }
            }
        }

        #endregion

        /// <summary>
        /// The message given to the latest OnShow takes priority over the screen's own Message.
        /// </summary>
        IWorkspaceMessage? IWorkspaceHost.Message => _currentMessage ?? Message;

        /// <summary>
        /// Any tab other than the start tab means back navigation is possible, because
        /// OnNavigateBack first returns to the start tab. On the start tab, the tab itself decides,
        /// and then the base screen.
        /// </summary>
        public override bool CanNavigateBack()
        {
            if (StartWorkspace != null && CurrentWorkspace != StartWorkspace)
            {
                return true;
            }
            return CurrentWorkspace?.CanNavigateBack() ?? base.CanNavigateBack();
        }

        public async Task Import(FilePath filePath)
        {
            // The flow selector can return no message for the file. In that case nothing is shown.
            if (await _importService.FlowSelector.GetImportMessage(filePath, origin: Record).ConfigureAwait(false) is { } msg)
            {
                await msg.ShowDialog().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The base appearing logic runs first, then the workspace load. If the disk space service
        /// shows a warning, the screen's message is hidden afterwards.
        /// </summary>
        public override async Task OnAppearing(WorkspaceHostMessage message)
        {
            await base.OnAppearing(message).ConfigureAwait(false);

            await OnShow(message);

            if (await _diskSpaceService.ShowWarningIfNeeded())
            {
                await Message.TryHide();
            }
        }

        /// <summary>
        /// The capture origin and Origin are set before loading, because Load and
        /// DetermineAutoWorkspace branch on Origin. When the message has no origin, Origin keeps
        /// its earlier value.
        /// </summary>
        internal async Task OnShow(IWorkspaceMessage message)
        {
            _currentMessage = message;
            Logger.LogInformation($"Loading workspace view {message.Origin?.Name}");
            Shortcuts.CaptureOrigin = message.Origin;
            if (message.Origin != null)
            {
                // DisposeWith ties the record view model's lifetime to this host, so it is
                // disposed along with the host.
                Origin = new RecordViewModel(message.Origin, Storage).DisposeWith(this);
            }

            IsLoading = true;
            if (!shortcutsLoaded)
            {
                // Shortcuts load only on the first show. The flag is set after the load completes,
                // so a failed load is tried again on the next show.
                await LoadShortcutsAsync().ConfigureAwait(false);
                shortcutsLoaded = true;
            }
            await Load(message).ConfigureAwait(false);
            IsLoading = false;
        }

        private void OnCoachmarkDismissed(object? sender, EventArgs e)
        {
            // Clear the highlight regardless of how the coachmark was dismissed, then run any pending follow-up action.
            Shortcuts.HighlightTarget(null);
            // Exchange takes and clears the slot in one step, so a pending add flow runs once even
            // if the coachmark is dismissed twice.
            var pending = Interlocked.Exchange(ref pendingCoachmarkAction, null);
            if (pending is not null)
            {
                pending().SafeFireAndForget(Logger);
            }
        }

        /// <summary>
        /// The update is applied to the current preferences, or to the defaults when none are
        /// stored, and saved. With no settings object nothing is recorded.
        /// </summary>
        private async Task MarkCoachmarkSeenAsync(Func<ShortcutPreferences, ShortcutPreferences> update)
        {
            if (AppSettings is null)
            {
                return;
            }

            AppSettings.Shortcuts = update(AppSettings.Shortcuts ?? ShortcutPreferences.GetDefault());
            await AppSettings.Save().ConfigureAwait(false);
        }

        /// <summary>
        /// The first-capture coachmark is shown once per settings: the seen flag is saved before
        /// showing it, so a second capture skips it.
        /// </summary>
        private async Task ShowFirstQuickCaptureCoachmarkAsync(RecordType recordType)
        {
            if (recordType is null || AppSettings?.Shortcuts?.SeenQuickCaptureCoach == true)
            {
                return;
            }

            await MarkCoachmarkSeenAsync(p => p with { SeenQuickCaptureCoach = true }).ConfigureAwait(false);

            await App.InvokeOnUIAsync(() => Coachmark.Show(
                StringResources.Coachmark_FastMapTitle,
                string.Format(StringResources.Coachmark_FastMapBody, recordType.Name),
                isSuccess: true,
                targetRecordTypeId: recordType.Id)).ConfigureAwait(false);

            // The shortcut stays highlighted until OnCoachmarkDismissed clears the target.
            Shortcuts.HighlightTarget(recordType.Id);
        }

        private async Task ShowNotQuickCapturableCoachmarkAsync(RecordType recordType, QuickCaptureBlockReason blockReason)
        {
            if (recordType is null || AppSettings?.Shortcuts?.SeenNotQuickCapturableCoach == true)
            {
                return;
            }

            await MarkCoachmarkSeenAsync(p => p with { SeenNotQuickCapturableCoach = true }).ConfigureAwait(false);

            // Multi-point geometry and required fields have their own texts. Every other block
            // reason uses the no-point text.
            var body = blockReason switch
            {
                QuickCaptureBlockReason.MultiPointGeometry => StringResources.Coachmark_NotCapturableBodyMultiPoint,
                QuickCaptureBlockReason.RequiredFields => StringResources.Coachmark_NotCapturableBodyRequiredFields,
                _ => StringResources.Coachmark_NotCapturableBodyNoPoint,
            };

            // Arm the record type as the coachmark's target and highlight its shortcut.
            await App.InvokeOnUIAsync(() => Coachmark.Show(
                StringResources.Coachmark_NotCapturableTitle,
                string.Format(body, recordType.Name),
                isSuccess: false,
                targetRecordTypeId: recordType.Id)).ConfigureAwait(false);
            Shortcuts.HighlightTarget(recordType.Id);
        }

        /// <summary>
        /// Returns true only when the coachmark was shown. PersistAndCaptureAsync uses false to
        /// release its pending slot and open the add form at once.
        /// </summary>
        private async Task<bool> ShowNoGpsCoachmarkAsync(RecordType recordType)
        {
            if (recordType is null || AppSettings?.Shortcuts?.SeenNoGpsCoach == true)
            {
                return false;
            }

            await MarkCoachmarkSeenAsync(p => p with { SeenNoGpsCoach = true }).ConfigureAwait(false);

            await App.InvokeOnUIAsync(() => Coachmark.Show(
                StringResources.Coachmark_NoGpsTitle,
                StringResources.Coachmark_NoGpsBody,
                isSuccess: false,
                targetRecordTypeId: recordType.Id)).ConfigureAwait(false);

            Shortcuts.HighlightTarget(recordType.Id);
            return true;
        }

        /// <summary>
        /// The collapsed state is restored first. Without a shortcut store or a project id, the
        /// strip is rebuilt from an empty set and nothing is loaded.
        /// </summary>
        internal async Task LoadShortcutsAsync()
        {
            Shortcuts.SetCollapsed(AppSettings?.Shortcuts?.Collapsed ?? false);

            if (_shortcutStore == null)
            {
                _shortcutIds = new Shortcuts();
                await Shortcuts.RebuildAsync(_shortcutIds).ConfigureAwait(false);
                return;
            }

            var projectId = Storage.StorageInfo?.ProjectId;
            if (string.IsNullOrEmpty(projectId))
            {
                _shortcutIds = new Shortcuts();
                await Shortcuts.RebuildAsync(_shortcutIds).ConfigureAwait(false);
                return;
            }

            // The loaded set replaces the in-memory one. Seeding runs before the rebuild, so a
            // seeded shortcut appears in the first strip shown.
            _shortcutIds = await _shortcutStore.LoadAsync(projectId, Storage).ConfigureAwait(false);

            // Lite users start with a Point shortcut when the project has no shortcuts yet.
            await SeedLiteDefaultShortcutIfNeededAsync(projectId).ConfigureAwait(false);

            await Shortcuts.RebuildAsync(_shortcutIds).ConfigureAwait(false);
        }

        /// <summary>
        /// Seeds only for a Lite access level with an empty set, and only when the reserved "Point"
        /// record type exists with an id. The new set is then saved at once.
        /// </summary>
        private async Task SeedLiteDefaultShortcutIfNeededAsync(string projectId)
        {
            // Only Lite users get a default shortcut.
            if (_userAccessService?.UserAccessLevel != UserAccessLevel.Lite)
            {
                return;
            }

            if (_shortcutIds.Ids.Count > 0)
            {
                return;
            }

            var point = await Storage.LookupReservedAsync<RecordType>("Point").ConfigureAwait(false);
            if (point?.Id is null)
            {
                return;
            }

            _shortcutIds.Add(point.Id);
            // LoadShortcutsAsync returns before calling this method when the store is null, so the
            // store is present here.
            await _shortcutStore!.SaveAsync(projectId, _shortcutIds).ConfigureAwait(false);
        }

        /// <summary>
        /// A record type picked in a selector joins the shortcuts. The strip expands only when the
        /// type was newly added, then the set is saved and capture or the add form follows.
        /// </summary>
        internal async Task HandleShortcutSelectionAsync(RecordType recordType)
        {
            if (recordType?.Id is null)
            {
                return;
            }

            if (_shortcutIds.Add(recordType.Id))
            {
                Shortcuts.Expand();
            }

            await Shortcuts.RebuildAsync(_shortcutIds).ConfigureAwait(false);
            await PersistAndCaptureAsync(recordType).ConfigureAwait(false);
        }

        /// <summary>
        /// Touch updates the shortcut's usage state without changing membership. The strip is not
        /// rebuilt here before saving and capturing.
        /// </summary>
        private async Task HandleShortcutTapAsync(RecordType recordType)
        {
            if (recordType?.Id is null)
            {
                return;
            }

            _shortcutIds.Touch(recordType.Id);
            await PersistAndCaptureAsync(recordType).ConfigureAwait(false);
        }

        private async Task ToggleShortcutPinnedAsync(RecordType recordType)
        {
            if (recordType?.Id is null)
            {
                return;
            }

            // Pinning is toggled by reading the current state and writing its opposite. The set is
            // saved before the strip is rebuilt.
            _shortcutIds.SetPinned(recordType.Id, !_shortcutIds.IsPinned(recordType.Id));
            await SaveShortcutsAsync().ConfigureAwait(false);
            await Shortcuts.RebuildAsync(_shortcutIds).ConfigureAwait(false);
        }

        private async Task ToggleShortcutQuickCaptureAsync(RecordType recordType)
        {
            if (recordType?.Id is null)
            {
                return;
            }

            // Quick capture is toggled per shortcut in the same way. PersistAndCaptureAsync reads
            // the resulting flag to decide between capturing and opening the form.
            _shortcutIds.SetQuickCaptureEnabled(recordType.Id, !_shortcutIds.IsQuickCaptureEnabled(recordType.Id));
            await SaveShortcutsAsync().ConfigureAwait(false);
            await Shortcuts.RebuildAsync(_shortcutIds).ConfigureAwait(false);
        }

        private async Task RemoveShortcutAsync(RecordType recordType)
        {
            if (recordType?.Id is null)
            {
                return;
            }

            // Removal is saved first, then the strip is rebuilt without the shortcut.
            _shortcutIds.Remove(recordType.Id);
            await SaveShortcutsAsync().ConfigureAwait(false);
            await Shortcuts.RebuildAsync(_shortcutIds).ConfigureAwait(false);
        }

        private async Task SaveCollapsedAsync(bool collapsed)
        {
            if (AppSettings is null)
            {
                return;
            }

            // A with-expression copies the preferences and changes only Collapsed, so the
            // seen-coachmark flags kept in the same record survive.
            AppSettings.Shortcuts = (AppSettings.Shortcuts ?? ShortcutPreferences.GetDefault()) with { Collapsed = collapsed };
            await AppSettings.Save().ConfigureAwait(false);
        }

        private async Task SaveShortcutsAsync()
        {
            // Saving is skipped when there is no store or the storage has no project id. The
            // in-memory set still keeps the change.
            var projectId = Storage.StorageInfo?.ProjectId;
            if (_shortcutStore is not null && !string.IsNullOrEmpty(projectId))
            {
                await _shortcutStore.SaveAsync(projectId, _shortcutIds).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The set is saved, then three checks decide. If the type is capturable, quick capture is
        /// on, and there is a GPS fix, the record is captured with a banner. If the same holds but
        /// there is no fix, a no-GPS coachmark shows and the form opens on dismissal. Otherwise the
        /// standard add form opens.
        /// </summary>
        private async Task PersistAndCaptureAsync(RecordType recordType)
        {
            await SaveShortcutsAsync().ConfigureAwait(false);

            var blockReason = await recordType.GetQuickCaptureBlockReasonAsync(Storage, Record).ConfigureAwait(false);

            // The strip is told the type's current block reason, so it can mark shortcuts that
            // cannot be quick-captured.
            Shortcuts.UpdateCapturability(recordType.Id, blockReason);

            var canQuickCapture = blockReason == QuickCaptureBlockReason.None;

            // A record type without an id counts as enabled. The public callers already return
            // early for a missing id.
            var shortcutEnabled = recordType.Id is null || _shortcutIds.IsQuickCaptureEnabled(recordType.Id);
            var hasUsableGps = _geoLocationManager.HasUsableQuickCaptureFix();

            if (canQuickCapture && shortcutEnabled && hasUsableGps)
            {
                await CaptureAndShowBannerAsync(recordType).ConfigureAwait(false);
                return;
            }

            if (canQuickCapture && shortcutEnabled && !hasUsableGps)
            {
                // Claim the pending coachmark slot before showing the coachmark. When another coachmark
                // already holds it, don't open the add form over it.
                Func<Task> pending = () => OpenStandardAddFlowAsync(recordType);
                // If another action already holds the slot, a coachmark is open and nothing more
                // happens here. Neither a second coachmark nor the add form is shown.
                if (Interlocked.CompareExchange(ref pendingCoachmarkAction, pending, null) is not null)
                {
                    return;
                }

                var shown = await ShowNoGpsCoachmarkAsync(recordType).ConfigureAwait(false);
                if (shown)
                {
                    // The add flow opens once the coachmark is dismissed. The slot stays claimed.
                    return;
                }

                // The coachmark was already seen, so release the slot.
                Interlocked.Exchange(ref pendingCoachmarkAction, null);
            }

            await OpenStandardAddFlowAsync(recordType).ConfigureAwait(false);
        }

        /// <summary>
        /// Without a capture service, nothing is captured and no fallback is shown. A null result
        /// from the service is logged as a warning.
        /// </summary>
        private async Task CaptureAndShowBannerAsync(RecordType recordType)
        {
            if (_shortcutCaptureService is null)
            {
                return;
            }

            var saved = await _shortcutCaptureService.CaptureAsync(recordType, Record).ConfigureAwait(false);
            if (saved is null)
            {
                Logger.LogWarning("Quick capture returned null for {RecordType}", recordType.Name);
                return;
            }

            Logger.LogInformation("Quick captured {RecordType} as record {RecordId}", recordType.Name, saved.Id);

            // The first-capture coachmark, if still unseen, shows before the banner.
            await ShowFirstQuickCaptureCoachmarkAsync(recordType).ConfigureAwait(false);

            var body = string.Format(StringResources.Shortcut_RecordCreatedBanner, saved.Name);

            // Each banner action closes over the saved record, so rename, edit and delete act on
            // that record even after later captures.
            var rename = NotificationAction.ForAction(() => OnQuickCaptureBannerRenameAsync(saved), StringResources.Rename);
            var edit = NotificationAction.ForAction(() => OnQuickCaptureBannerEditAsync(saved), StringResources.Edit);
            var delete = NotificationAction.ForAction(() => OnQuickCaptureBannerDeleteAsync(saved), StringResources.Delete);

            // An older banner still open is dismissed, so only the latest capture's banner
            // remains.
            if (activeQuickCaptureBanner is { IsDismissed: false } previous)
            {
                previous.Dismiss();
            }

            var banner = await BannerNotification.ShowSuccess(
                body,
                rename,
                edit,
                delete,
                priority: NotificationPriority.High,
                isTemporary: true).ConfigureAwait(false);

            activeQuickCaptureBanner = banner;
            // Whatever the banner's own timing, it is dismissed nine seconds after showing unless
            // the user closed it first.
            AutoDismissAfterAsync(banner, TimeSpan.FromSeconds(9)).SafeFireAndForget(Logger);
        }

        /// <summary>
        /// Dismisses the quick-capture banner after the given delay, unless it was already dismissed.
        /// </summary>
        private static async Task AutoDismissAfterAsync(BannerNotification banner, TimeSpan delay)
        {
            await Task.Delay(delay).ConfigureAwait(false);

            // Checking IsDismissed avoids dismissing a banner the user or a newer capture already
            // closed.
            if (!banner.IsDismissed)
            {
                banner.Dismiss();
            }
        }

        /// <summary>
        /// The selection is first offered to OnRecordTypeSelectionCompleted, which on the Map tab
        /// adds a task that starts mapping. If the args come back handled, no edit form opens.
        /// </summary>
        private async Task OpenStandardAddFlowAsync(RecordType recordType)
        {
            var completedArgs = new RecordTypeSelectionCompletedEventArgs(recordType, isNewRecordType: false);
            OnRecordTypeSelectionCompleted(this, completedArgs);
            if (completedArgs.Handled)
            {
                return;
            }

            var newRecordMsg = new EditRecordMessage(recordType);
            if (Record != null)
            {
                // Inside an origin record, the new record is prepopulated with a relationship
                // field pointing at that record.
                newRecordMsg.PrepopulatedRecords = [new EditRecordMessage.PrepopulatedRelationshipField(Record)];
            }
            await newRecordMsg.Show().ConfigureAwait(false);
        }

        private async Task OnQuickCaptureBannerRenameAsync(Record? record)
        {
            if (record is null)
            {
                return;
            }

            // The validator returns the required-name text for blank input and null to accept. The
            // prompt is prefilled with the record's current name.
            var prompt = new TextInputMessage(
                StringResources.Name,
                record.Name,
                name => string.IsNullOrWhiteSpace(name) ? StringResources.Shortcut_RenameNameRequired : null,
                StringResources.Rename);

            await prompt.Show().ConfigureAwait(false);

            // The rename runs only for a non-empty name that differs from the current one. A
            // failure is logged and not rethrown, since this runs as a callback after the prompt
            // closes.
            prompt.AfterHidden(async value =>
            {
                if (!string.IsNullOrEmpty(value.TextValue) && value.TextValue != record.Name)
                {
                    try
                    {
                        // The banner that offers Rename appears only after a capture through this
                        // service, so the service is present here.
                        await _shortcutCaptureService!.RenameAsync(record, value.TextValue!).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Failed to rename quick-captured record {RecordId}", record.Id);
                    }
                }
            });
        }

        private async Task OnQuickCaptureBannerEditAsync(Record? record)
        {
            if (record is null)
            {
                return;
            }

            // The edit message gets both the record type and the existing record, so the form
            // edits the captured record instead of creating one.
            var edit = new EditRecordMessage(record.RecordType, record);
            await edit.Show().ConfigureAwait(false);
        }

        private async Task OnQuickCaptureBannerDeleteAsync(Record? record)
        {
            if (record is null)
            {
                return;
            }

            // A new record view model wraps the captured record for the deletion prompt, which
            // handles confirmation.
            var viewModel = RecordViewModel.Create(record, Storage);
            await RecordDeletionManager.PromptDelete(viewModel).ConfigureAwait(false);
        }

        /// <summary>
        /// A shortcut picked in the contextual selector follows the same route as a quick-capture
        /// choice: it is added, saved and captured or opened.
        /// </summary>
        private void OnContextualShortcutSelected(object? sender, RecordTypeSelectionCompletedEventArgs e)
        {
            if (e.SelectedRecordType is null)
            {
                return;
            }

            HandleShortcutSelectionAsync(e.SelectedRecordType).SafeFireAndForget(Logger);
        }

        /// <summary>
        /// A record created through the contextual selector registers its type as a shortcut,
        /// without capturing.
        /// </summary>
        private void OnContextualRecordCreated(object? sender, RecordType? recordType)
        {
            if (recordType is null)
            {
                return;
            }

            RegisterShortcutAsync(recordType).SafeFireAndForget(Logger);
        }

        /// <summary>
        /// Adds the record type to the shortcuts, rebuilds the strip and saves the shortcuts.
        /// </summary>
        internal async Task RegisterShortcutAsync(RecordType? recordType)
        {
            if (recordType?.Id is null)
            {
                return;
            }

            // Contains is read before Add, so the first-arrival coachmark below needs both a type
            // that was absent and an add that succeeded.
            var isNew = !_shortcutIds.Contains(recordType.Id);
            var added = _shortcutIds.Add(recordType.Id);

            if (added)
            {
                Shortcuts.Expand();
            }

            // Unlike the menu actions, this path rebuilds the strip before saving.
            await Shortcuts.RebuildAsync(_shortcutIds).ConfigureAwait(false);
            await SaveShortcutsAsync().ConfigureAwait(false);

            // On first arrival, explain why this record type can't be quick-captured.
            if (isNew && added)
            {
                // The block reason is checked only for a newly added shortcut, so the
                // not-capturable coachmark is tied to the type's first arrival.
                var blockReason = await recordType.GetQuickCaptureBlockReasonAsync(Storage, Record).ConfigureAwait(false);
                if (blockReason != QuickCaptureBlockReason.None)
                {
                    await ShowNotQuickCapturableCoachmarkAsync(recordType, blockReason).ConfigureAwait(false);
                }
            }
        }

        #region Private methods

        /// <summary>
        /// Back goes through three stages: the current tab handles it if it can; otherwise the host
        /// returns to the start tab; otherwise the base screen handles it.
        /// </summary>
        public override async Task OnNavigateBack(BackNavigationArgs args)
        {
            if (CurrentWorkspace != null
                && CurrentWorkspace.CanNavigateBack())
            {
                await CurrentWorkspace.OnNavigateBack(args);
            }

            if (!args.Handled
                && (CurrentWorkspace != StartWorkspace && StartWorkspace != null))
            {
                try
                {
                    // A failure to switch back to the start tab is logged. args stays unhandled,
                    // so the base screen still handles back navigation.
                    await SetCurrentWorkspace(StartWorkspace);
                    args.Handled = true;
                }
                catch (Exception e)
                {
                    Logger.LogWarning(e, "Back navigation to the start workspace failed");
                }
            }

            if (!args.Handled)
            {
                await base.OnNavigateBack(args);
            }
        }

        public event EventHandler<PreviewGenerateReportArgs>? PreviewGenerateReport;

        /// <summary>
        /// The change notification and the IsSelected updates happen before the first await.
        /// Selecting the tab that is already current does not reload; a Search tab with items
        /// scrolls to its top instead.
        /// </summary>
        public async Task SetCurrentWorkspace(WorkspaceTabViewModel? workspace)
        {
            var previous = _currentWorkspace;
            if (SetProperty(ref _currentWorkspace, workspace, nameof(CurrentWorkspace)))
            {
                OnPropertyChanged(nameof(IsMapVisible));
                if (previous is WorkspaceMapViewModel oldMap)
                {
                    // Leaving the map clears its selected record, so the map does not keep a
                    // selection while hidden.
                    oldMap.Map.SelectedRecord = null;
                }
                // Both the old and the new tab raise IsSelected, so each tab header can update its
                // own highlight.
                previous?.RaisePropertyChanged(nameof(ISearchableWorkspace.IsSelected));
                workspace?.RaisePropertyChanged(nameof(ISearchableWorkspace.IsSelected));
                if (workspace is not null)
                {
                    // The new tab's OnShow finishes before the active search model changes.
                    // Non-searchable tabs clear it, which also unhooks the old handlers.
                    await workspace.OnShow().ConfigureAwait(false);
                }

                if (workspace is ISearchableWorkspace { SearchViewModel: { } searchViewModel })
                {
                    ActiveSearchViewModel = searchViewModel;
                }
                else
                {
                    ActiveSearchViewModel = null;
                }

                Logger.LogInformation($"Workspace changed from {previous?.Type} to {workspace?.Type}");
            }
            else if (workspace is WorkspaceSearchViewModel { Items: not null } searchWorkspaceModel)
            {
                await searchWorkspaceModel.ScrollToTopCommand.ExecuteAsync(null);
            }
        }

        /// <summary>
        /// Disposal runs inside try/finally, so the view context is cleaned even if disposing a
        /// child throws. Fields are cleared at the end so later reads see no tabs or current tab.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    base.Dispose(true);

                    Logger.LogInformation("Cleaning " + Origin?.Name + " workspace");

                    IsCleaned = true;

                    if (Origin != null)
                    {
                        Origin.Updated -= OnOriginUpdated;
                    }
                    Coachmark.Dismissed -= OnCoachmarkDismissed;
                    pendingCoachmarkAction = null;
                    // Child view models created in the constructor are disposed here. Tabs and the
                    // contextual selector are handled below.
                    Shortcuts.Dispose();
                    RecordDetails.Dispose();
                    SharedFilterOptions.Dispose();

                    MapViewModel?.Dispose();
                    if (ContextualRecordTypes != null)
                    {
                        ContextualRecordTypes.Dispose();
                        ContextualRecordTypes.RecordTypeSelectionCompleted -= OnRecordTypeSelectionCompleted;
                    }

                    CurrentWorkspace?.Dispose();
                    _currentMessage = null;
                    Origin?.Dispose();

                    // Each tab is disposed after any map tab's PreviewGenerateReport handler is
                    // removed. The current tab, disposed just above, is also in this list.
                    foreach (var workspace in SelectableWorkspaces)
                    {
                        if (workspace is WorkspaceMapViewModel mapWorkspace)
                        {
                            mapWorkspace.SearchViewModel.PreviewGenerateReport -= OnMapPreviewGenerateReport;
                        }
                        workspace.Dispose();
                    }

                    _contextualRecordTypes = null;
                    _currentWorkspace = null;

                    Storage.SyncCompleted -= OnSyncCompleted;
                    Storage.DataDeleted -= OnStorageDataDeleted;
                    Storage.Closed -= OnStorageClosed;
                    AppSettings.SettingsChanged -= OnAppSettingsChanged;
                    SyncStatus.Dispose();
                    // The null-forgiving assignment leaves the non-nullable collection null after
                    // disposal, so getters using ?. on it read as empty.
                    _selectableWorkspaces = null!;
                }
                finally
                {
                    // The view context is cleaned whether or not the steps above completed.
                    ViewContextHub.CleanViewContext(this, ViewContext);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Load prepares the contextual selector and the filters for the origin, or for the project
        /// when there is no origin. It then reuses or rebuilds the tabs, offers reference layers
        /// for the map, and refreshes ShowAddButton.
        /// </summary>
        protected async Task Load(IWorkspaceMessage message)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (Origin is not null)
            {
                // The contextual selector is rebuilt only when it belongs to another record.
                // Reshowing the same origin keeps the existing one.
                if (ContextualRecordTypes?.Origin != Record)
                {
                    ContextualRecordTypes?.Dispose();
                    ContextualRecordTypes = new ContextualRecordTypesViewModel(Record, Storage, Logger);
                }

                if (Origin.RecordType.IsSubsection)
                {
                    ShowEditButton = false;
                }

                // Filters are scoped to the origin record. Record is non-null here because Origin
                // is non-null.
                await SharedFilterOptions.SetOriginRecordFilter(Record!, true);
            }
            else
            {
                // Clear edit button with no record
                ShowEditButton = false;

                // And reset contextual record types
                if (ContextualRecordTypes is not { Origin: null })
                {
                    ContextualRecordTypes = new ContextualRecordTypesViewModel(Storage, Logger).DisposeWith(this);
                }
            }

            // Default form filters become a record query over their record-type ids, and only when
            // record-type filter options exist.
            if (message.DefaultFormFilters != null && SharedFilterOptions.RecordTypeFilterOptions != null)
            {
                var formFilterQuery = new RecordQuery
                {
                    RecordTypeFilters = message.DefaultFormFilters?.Select(r => r.Id).ToArray()
                };

                await SharedFilterOptions.LoadFilter(formFilterQuery).ConfigureAwait(false);
            }

            try
            {
                // A reshow, or the same workspace array, keeps the current tabs and only shows the
                // current tab again. The == check compares array references, not contents, so a
                // new array with the same values rebuilds the tabs.
                if ((message.IsReshow || Workspaces == message.Workspaces) && CurrentWorkspace != null)
                {
                    await CurrentWorkspace.OnShow().ConfigureAwait(false);
                }
                else
                {
                    Workspaces = message.Workspaces;
                    await LoadWorkspaces().ConfigureAwait(false);

                    // Invalidate to refresh root workspace
                    await InvalidateSearch(false).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // A load failure hides the screen and shows an error with the origin's name, or
                // the default project name, followed by the exception text.
                Logger.LogError(e, e.Message);
                await message.TryHide().ConfigureAwait(false);

                // This is an edge-case
                _ = await UserNotification.ShowError(
                    $"{string.Format(StringResources.Workspace_LoadFailedBodyFormat, Origin?.Name ?? StringResources.Workspace_DefaultProjectName)}{Environment.NewLine}{e.Message}",
                    StringResources.Workspace_LoadFailedTitle);
            }

            if (MapViewModel != null)
            {
                // This runs after the tabs load, so a map built during this load can be offered
                // its reference layers.
                await _referenceLayerManager.PromptReferenceLayerAvailableIfWarranted(MapViewModel.Map).ConfigureAwait(false);
            }

            Logger.LogInformation($"Completed workspace load after {sw.ElapsedMilliseconds} ms");

            // Refresh derived UI state once the load is complete
            OnPropertyChanged(nameof(ShowAddButton));
        }

        protected virtual void RaisePreviewGenerateReport(PreviewGenerateReportArgs e)
        {
            PreviewGenerateReport?.Invoke(this, e);
        }

        /// <summary>
        /// With a contextual selector, its add-related dialog opens. Without one, and with no
        /// origin, a root record-type picker opens that also allows template editing, importing and
        /// quick capture.
        /// </summary>
        private async Task AddNewData()
        {
            var workspace = ContextualRecordTypes;

            if (workspace == null)
            {
                if (Origin != null)
                {
                    // Without a contextual selector, an origin record is an invalid state, so the
                    // command throws rather than offering root types.
                    throw new InvalidOperationException();
                }

                var recordTypes = await Storage.GetRootRecordTypes().ConfigureAwait(false);
                var msg = new RecordTypeSelectorMessage(recordTypes.ToList(), false)
                {
                    AllowTemplateEditing = true,
                    AllowImporting = true,
                    AllowQuickCapture = true
                };
                // This callback runs after the picker closes. A quick-capture choice goes to
                // HandleShortcutSelectionAsync; any other choice gets the mapping handler and then
                // the edit form.
                msg.AfterHidden(async a =>
                {
                    if (a.Selected != null)
                    {
                        if (a.QuickCaptureSelected)
                        {
                            // Quick capture bypasses the standard selection completion below.
                            await HandleShortcutSelectionAsync(a.Selected).ConfigureAwait(false);
                            return;
                        }

                        var completedArgs = new RecordTypeSelectionCompletedEventArgs(a.Selected, isNewRecordType: false);
                        OnRecordTypeSelectionCompleted(this, completedArgs);
                        if (!completedArgs.Handled)
                        {
                            var recordType = a.Selected;
                            var newRecordMsg = new EditRecordMessage(recordType);
                            // Register the shortcut only when the record was saved.
                            newRecordMsg.AfterHidden(saved =>
                            {
                                // The shortcut is registered only when the edit form reports a
                                // saved record, so a cancelled form adds nothing.
                                if (saved.SavedRecord is not null)
                                {
                                    RegisterShortcutAsync(recordType).SafeFireAndForget(Logger);
                                }
                            });
                            await newRecordMsg.Show().ConfigureAwait(false);
                        }
                    }
                });
                await msg.Show().ConfigureAwait(false);
                return;
            }

            workspace.LimitToTaskForms = CurrentWorkspace?.Type == WorkspaceType.Todo;
            workspace.LimitToGeoSpatialForms = false;

            await workspace.ShowAddRelatedDialog().ConfigureAwait(false);
        }

        private bool CanAddNewData()
        {
            // A missing selector, or an unknown related-type count, counts as allowed. For
            // example, HasRelatedRecordTypes false makes this false whatever the add flag says.
            return (ContextualRecordTypes?.HasRelatedRecordTypes != false) && _showAddButton;
        }

        private async Task Delete()
        {
            Logger.LogDebug("Prompting user to confirm record deletion");
            // The handlers are attached before the prompt, and whichever of OnDeleted or
            // OnDeleteAborted fires removes both.
            Origin!.Deleted += OnDeleted;
            Origin.DeleteAborted += OnDeleteAborted;
            await RecordDeletionManager.PromptDelete(Origin).ConfigureAwait(false);
        }

        private async Task<WorkspaceType[]?> DetermineAutoWorkspace()
        {
            var result = new List<WorkspaceType> { WorkspaceType.Details };
            if (ContextualRecordTypes == null || Origin == null)
            {
                result.Clear();
                try
                {
                    // A parse exception is logged and only omits the project details tab; the rest
                    // of the tab selection continues.
                    if (ProjectDetailsMetaData.TryParse(Storage?.StorageInfo?.MetaData, out _) || !string.IsNullOrWhiteSpace(Storage?.StorageInfo?.Location))
                    {
                        result.Add(WorkspaceType.ProjectDetails);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning(e, "Failed to evaluate ProjectDetails workspace availability");
                }

                var traits = await Storage!.GetTraits(new TraitQuery { DataType = DataType.GeoSpatial }).ConfigureAwait(false);
                if (traits.Any())
                {
                    result.Add(WorkspaceType.Map);
                }
                result.Add(WorkspaceType.List);

                var recordTypes = await Storage.GetRecordTypes().ConfigureAwait(false);
                if (recordTypes.Where(f => f.IsTask).Any())
                {
                    result.Add(WorkspaceType.Todo);
                    _calendarViewModel = new Lazy<WorkspaceCalendarViewModel>(() => new WorkspaceCalendarViewModel(this, Logger));
                }
            }
            else
            {
                Logger.LogDebug($"Determining auto workspace tabs for {Origin.Name}");

                var children = await ContextualRecordTypes.FetchRelatedFormViewModels(Message);

                // With no related forms, the record shows only its Details tab.
                if (children == null || children.Count <= 0)
                {
                    return result.ToArray();
                }

                var geoSpatialRecordTypes = await ContextualRecordTypes.FetchRelatedGeoSpatialRecordTypes();
                if (geoSpatialRecordTypes is not null && geoSpatialRecordTypes.Count > 0)
                {
                    result.Add(WorkspaceType.Map);
                }

                bool showHistoryTab = false;
                // History is offered once any related task type allows existing relationships, not
                // only new ones. The loop loads each task model first and stops at the first
                // match.
                var tasks = children.Where(f => f.RecordType.IsTask).ToList();
                foreach (var task in tasks)
                {
                    if (!task.IsLoaded)
                    {
                        await task.LoadAsync().ConfigureAwait(false);
                    }

                    var newOnly = await task.IsNewOnlyRelationship().ConfigureAwait(false);

                    if (!newOnly)
                    {
                        showHistoryTab = true;
                        break;
                    }
                }

                // Subsections never get the History tab, whatever the task check found.
                if (Origin.RecordType.IsSubsection)
                {
                    showHistoryTab = false;
                }

                if (showHistoryTab)
                {
                    result.Add(WorkspaceType.History);
                    result.Add(WorkspaceType.Todo);
                }
                else
                {
                    if (Origin.RecordType.IsSubsection)
                    {
                        // For subsections every related model is loaded first, since
                        // ShouldDisplayListView reads counts and relationship fields.
                        foreach (var c in children)
                        {
                            if (c.IsLoaded == false)
                            {
                                await c.LoadAsync().ConfigureAwait(false);
                            }
                        }
                    }

                    if (children.Any(ShouldDisplayListView))
                    {
                        result.Add(WorkspaceType.List);
                    }
                }

                Logger.LogDebug($"Auto workspace determined to have {result.Count} tabs");
            }

            return result.ToArray();
        }

        /// <summary>
        /// The List tab is needed if relationships can be added, or if related data exists. The
        /// exception is a subsection parent or tab whose relationship fields all have trait value
        /// type 2.
        /// </summary>
        private static bool ShouldDisplayListView(RelatedRecordTypeViewModel relatedRecordType)
        {
            if (relatedRecordType.CanAddRelationships)
            {
                return true;
            }

            if (relatedRecordType.RelatedDataCount > 0)
            {
                if (relatedRecordType.IsSubsectionParent || relatedRecordType.IsSubsectionTab)
                {
                    if (relatedRecordType.RelationshipFields?.All(t => t.Trait.ValueType == 2) == true)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Search tabs invalidate their search view model and map tabs their map search. The
        /// current tab is included only when asked.
        /// </summary>
        private async Task InvalidateSearch(bool includeCurrentWorkspace)
        {
            if (SelectableWorkspaces == null) return;

            foreach (var workspace in SelectableWorkspaces)
            {
                if (workspace != CurrentWorkspace || includeCurrentWorkspace)
                {
                    if (workspace is WorkspaceSearchViewModel searchWorkspace)
                    {
                        await searchWorkspace.InvalidateSearchViewModel(true).ConfigureAwait(false);
                    }

                    if (workspace is WorkspaceMapViewModel mapWorkspace)
                    {
                        await mapWorkspace.SearchViewModel.InvalidateSearch(true);
                    }
                }
            }
        }

        private async Task LoadWorkspaces()
        {
            // Null, empty, or Auto anywhere means the tabs are worked out from the data. So does Stage:
            // a record tapped on the last level of the project's workflow opens with the tabs its
            // own data gives (its details and its child records).
            if (Workspaces is null || Workspaces.Length == 0 || Workspaces.Contains(WorkspaceType.Auto) || Workspaces.Contains(WorkspaceType.Stage))
            {
                Workspaces = await DetermineAutoWorkspace().ConfigureAwait(false);
            }

            var workspaceTabs = new List<WorkspaceTabViewModel>();

            // Distinct removes repeated types, so each type builds at most one tab.
            // DetermineAutoWorkspace never returns Auto, so the Auto case is reached only if the
            // array still holds it.
            foreach (var workspace in Workspaces!.Distinct())
            {
                switch (workspace)
                {
                    case WorkspaceType.Auto:
                        throw new InvalidOperationException();
                    case WorkspaceType.History:
                        workspaceTabs.Add(new WorkspaceHistoryViewModel(this, Logger).DisposeWith(this));
                        break;

                    case WorkspaceType.Todo:
                        workspaceTabs.Add(new WorkspaceTodoViewModel(this, Logger).DisposeWith(this));
                        break;

                    case WorkspaceType.List:
                        workspaceTabs.Add(new WorkspaceListViewModel(this, Logger).DisposeWith(this));
                        break;

                    case WorkspaceType.Map:
                        var mapWorkspace = new WorkspaceMapViewModel(this, null).DisposeWith(this);
                        mapWorkspace.SearchViewModel.PreviewGenerateReport += OnMapPreviewGenerateReport;
                        workspaceTabs.Add(mapWorkspace);
                        break;

                    case WorkspaceType.Details:
                        workspaceTabs.Add(new WorkspaceDetailsViewModel(this).DisposeWith(this));
                        break;

                    case WorkspaceType.ProjectDetails:
                        workspaceTabs.Add(new WorkspaceProjectDetailsViewModel(this).DisposeWith(this));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Each tab's ShowAddButton changes are forwarded to the host's ShowAddButton.
            workspaceTabs.ForEach(WatchForShowAddButtonChanges);

            // The start tab comes from the message, else the record type's metadata, else it is
            // the first tab built. First throws InvalidOperationException if no tab was built.
            var defaultWorkspace = _currentMessage?.DefaultWorkspace ?? Origin?.RecordType.MetaData?.Workspace;
            Logger.LogDebug($"Initial workspace: {defaultWorkspace}");
            // The field is set directly rather than through SetCurrentWorkspace, so the
            // notifications below are raised by hand and OnShow is awaited at the end.
            var result = StartWorkspace = _currentWorkspace = (workspaceTabs.FirstOrDefault(w => w.Type == defaultWorkspace) ?? workspaceTabs.First());

            SelectableWorkspaces = workspaceTabs;
            ActiveSearchViewModel = (result as ISearchableWorkspace)?.SearchViewModel;

            OnPropertyChanged(nameof(CurrentWorkspace));
            OnPropertyChanged(nameof(IsMapVisible));
            OnPropertyChanged(nameof(ShowSelectableWorkspaces));
            OnPropertyChanged(nameof(HasMultipleSelectableWorkspaces));
            OnPropertyChanged(nameof(ActiveSearchViewModel));
            OnPropertyChanged(nameof(MapViewModel));

            var mapViewModel = MapViewModel;
            if (mapViewModel != null)
            {
                // Reference layers are restored in the background, so loading does not wait for
                // them.
                RestoreReferenceLayersAsync(mapViewModel).SafeFireAndForget(Logger);
            }

            await result.OnShow().ConfigureAwait(false);
        }

        private async Task RestoreReferenceLayersAsync(WorkspaceMapViewModel mapWorkspace)
        {
            await mapWorkspace.Map.EnableRequiredReferenceLayers(SharedFilterOptions).ConfigureAwait(false);
            await mapWorkspace.Map.RestoreUserSelectedReferenceLayers(SharedFilterOptions).ConfigureAwait(false);
        }

        private void WatchForShowAddButtonChanges(WorkspaceTabViewModel w)
        {
            // The Rx subscription is disposed with the tab it watches, so it does not outlive that
            // tab.
            Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    h => w.PropertyChanged += h,
                    h => w.PropertyChanged -= h)
                .Where(p => p.EventArgs.PropertyName == nameof(ShowAddButton))
                .Subscribe(_ => OnPropertyChanged(nameof(ShowAddButton)))
                .DisposeWith(w);
        }

        private void OnActiveSearchViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // ShowSearchOptions is raised when the record count changes, since the tab's options
            // can depend on it.
            if (e.PropertyName.Equals(nameof(SearchViewModel.RecordCount)))
            {
                OnPropertyChanged(nameof(ShowSearchOptions));
            }
        }

        private void OnDeleteAborted(object? sender, EventArgs e)
        {
            Logger.LogInformation("Deletion of " + Origin.Name + " was aborted");

            // Both deletion handlers are removed, so a later deletion from this record view model
            // does not reach this host.
            if (sender is RecordViewModel record)
            {
                record.Deleted -= OnDeleted;
                record.DeleteAborted -= OnDeleteAborted;
            }
        }

        /// <summary>
        /// The handlers are removed from the sender when it is a record view model, else from
        /// Origin. Then the screen is hidden with the message this workspace was shown with.
        /// </summary>
        private async void OnDeleted(object? sender, EventArgs e)
        {
            Logger.LogInformation($"Hiding {Origin!.Name} workspace screen since the record was deleted");
            if (sender is RecordViewModel record)
            {
                record.Deleted -= OnDeleted;
                record.DeleteAborted -= OnDeleteAborted;
            }
            else
            {
                Origin!.Deleted -= OnDeleted;
                Origin.DeleteAborted -= OnDeleteAborted;
            }

            // Hide the message this workspace was shown with, falling back to the screen's own message.
            if (_currentMessage is { } current)
            {
                await current.TryHide().ConfigureAwait(false);
            }
            else if (Message is { } message)
            {
                await message.TryHide().ConfigureAwait(false);
            }
        }

        private void OnFilterOptionsPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only HasFilters changes affect ShowFilters, so other filter property changes are
            // ignored.
            if (e.PropertyName.Equals(nameof(FilterOptionsViewModel.HasFilters)))
            {
                OnPropertyChanged(nameof(ShowFilters));
            }
        }

        private void OnRecordTypeSelectionCompleted(object? sender, RecordTypeSelectionCompletedEventArgs e)
        {
            if (e.SelectedRecordType is null)
            {
                return;
            }

            // The mapping task is added only on the Map tab. On other tabs the args stay unhandled
            // and callers open the edit form.
            if (CurrentWorkspace?.Type == WorkspaceType.Map)
            {
                e.AddHandlingTask(() => MapViewModel?.Map.TryStartMapping(e));
            }
        }

        private void OnMapPreviewGenerateReport(object? sender, PreviewGenerateReportArgs e)
        {
            RaisePreviewGenerateReport(e);
        }

        private void OnSearchSelectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ShowAddButton));
        }

        private void OnStorageClosed(object? sender, EventArgs e)
        {
            // Once storage closes, the whole host is disposed, including all its tabs and
            // subscriptions.
            Dispose();
        }

        private void OnAppSettingsChanged(object? sender, AsyncEventArgs e)
        {
            // Settings change events can come from any thread, so the strip visibility
            // notification is marshalled to the UI thread.
            App.InvokeOnUIAsync(() => OnPropertyChanged(nameof(IsShortcutsStripVisible))).SafeFireAndForget(Logger);
        }

        private async void OnOriginUpdated(object? sender, EventArgs e)
        {
            if (Origin != null)
            {
                // A disposed record means the origin was deleted, so the screen is hidden instead
                // of refreshed.
                if (Origin.Record?.IsDisposed == true)
                {
                    Logger.LogWarning($"Origin record was deleted. Hiding workspace for this record.");

                    // Since it WAS deleted, hide this UI since we don't have a record
                    await Message.Hide().ConfigureAwait(false);

                    return;
                }

                Logger.LogDebug("Origin record was modified");

                // Origin, Header and Color are raised so the view re-reads the name and color of
                // the modified record.
                OnPropertyChanged(nameof(Origin));
                OnPropertyChanged(nameof(Header));
                OnPropertyChanged(nameof(Color));
            }
        }

        private void OnSyncCompleted(object? sender, SyncCompletedEventArgs e)
        {
            // The work is added as a handling task on the sync event. OnSyncCompletedAsync catches
            // and logs any failure.
            e.AddHandlingTask(() => OnSyncCompletedAsync(e), true);
        }

        private async Task OnSyncCompletedAsync(SyncCompletedEventArgs e)
        {
            try
            {
                await HandleSyncCompletedAsync(e).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to handle sync completion");
            }
        }

        /// <summary>
        /// Nothing is refreshed when the screen is not showing. With table changes, record or
        /// record-type changes invalidate every tab, including the current one. Record-type,
        /// record-type-trait or trait changes rebuild the shortcuts, and setting changes offer
        /// reference layers again.
        /// </summary>
        private async Task HandleSyncCompletedAsync(SyncCompletedEventArgs e)
        {
            // If hidden, we don't need to refresh any stored data
            if (Message?.IsShowing == true)
            {
                // Invalidate search after a successful pull sync that had changes
                if (e.TableChanges.Count > 0)
                {
                    // galsanex_record changes in particular will rarely be reflected by the record property change tracking in the local record models
                    if (e.TableChanges.ContainsKey("galsanex_record_type") || e.TableChanges.ContainsKey("galsanex_record"))
                    {
                        Logger.LogInformation("Invalidating search after pull sync made changes to the database");
                        await InvalidateSearch(true).ConfigureAwait(false);
                    }

                    // A pull sync can change which record types/traits this project has (and their names and reservations),
                    // so rebuild the shortcuts to show current values immediately.
                    if (e.TableChanges.ContainsKey("galsanex_record_type") || e.TableChanges.ContainsKey("galsanex_record_type_trait") || e.TableChanges.ContainsKey("galsanex_trait"))
                    {
                        Logger.LogInformation("Rebuilding shortcuts after pull sync changed record types or traits");
                        await Shortcuts.RebuildAsync(_shortcutIds).ConfigureAwait(false);
                    }

                    // A pull sync can change the reference layers the project needs, so offer the needed
                    // reference layers again when any project settings changed
                    if (e.TableChanges.ContainsKey("galsanex_setting"))
                    {
                        if (MapViewModel?.Map is { } map)
                        {
                            await _referenceLayerManager.PromptReferenceLayerAvailableIfWarranted(map);
                        }
                    }
                }
            }
        }

        private void OnStorageDataDeleted(object? sender, DataObjectChangedEventArgs e)
        {
            // Only deleted record types that are currently shortcuts are kept. If there are none,
            // no task is added.
            var deletedShortcutIds = e.DataObjects.OfType<RecordType>()
                .Select(recordType => recordType.Id)
                .Where(id => id is not null && _shortcutIds.Contains(id))
                .ToList();

            if (deletedShortcutIds.Count == 0)
            {
                return;
            }

            e.AddHandlingTask(() => RemoveDeletedShortcutsAsync(deletedShortcutIds), true);
        }

        /// <summary>
        /// The ids are removed on the UI thread. The rebuild sits in a finally block, so the strip
        /// reflects the removal even when saving throws. Any failure is logged.
        /// </summary>
        private async Task RemoveDeletedShortcutsAsync(IReadOnlyList<string> recordTypeIds)
        {
            try
            {
                Logger.LogInformation("Removing {Count} shortcut(s) whose record type was deleted", recordTypeIds.Count);
                await App.InvokeOnUIAsync(() =>
                {
                    foreach (var id in recordTypeIds)
                    {
                        _shortcutIds.Remove(id);
                    }
                }).ConfigureAwait(false);

                try
                {
                    await SaveShortcutsAsync().ConfigureAwait(false);
                }
                finally
                {
                    await Shortcuts.RebuildAsync(_shortcutIds).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to remove shortcuts for deleted record types");
            }
        }
        #endregion

        Microsoft.Extensions.Logging.ILogger IWorkspaceHost.Logger => Logger;
    }
}
