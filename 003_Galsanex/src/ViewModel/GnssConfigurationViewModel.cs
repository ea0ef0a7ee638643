/*
 * Drives the screen where the user picks a location source, connects or disconnects it, and starts
 * RTK corrections either from the account's subscription service or from a saved NTRIP profile.
 * RunDetect fills the locked _providersSource list from the geolocation manager's detection events
 * and may auto-select the source that RememberGeoLocator saved after the last successful
 * connection. Toggle connects or disconnects the selected source. The manager's listening,
 * position and provider events then feed InvalidateState and UpdateNtripProfile, which recompute
 * the derived flags, the RTK provider list and the NtripProfile connection view model. OnAppeared
 * attaches the position and provider handlers and starts discovery, OnDisappearing cancels
 * detection, and Dispose detaches the handlers attached here.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Ntrip; using Galsanex.Configuration;
using GARRINIX.Positioning;
using DorneBex.Gis.Rtk;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.EventArgs;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.WebApi.Shared.Rtk;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Input;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.ViewModel
{
    public partial class GnssConfigurationViewModel : ScreenViewModel<GnssConfigurationMessage>
    {
        private readonly IAnalytics _analytics;
        private readonly IAccountManager _accountManager;
        private readonly IRtkServiceApiClient _rtkApiClient;
        private readonly IAppSettings _appSettings;
        private readonly ITrialManager _trialManager;

        private readonly IApplication _app;
        /// <summary>
        /// Created lazily by CloseCommand, so the IsToggling setter refreshes its CanExecute only
        /// once the command exists.
        /// </summary>
        private AsyncRelayCommand? _closeCommand;
        /// <summary>
        /// The RunDetect task currently running, if any. CancelDetection awaits it so that a new
        /// detection starts only after the previous one has run its cleanup.
        /// </summary>
        private Task? _detectionTask;
        /// <summary>
        /// Token source of the running detection, or null when no detection is active.
        /// OnDiscoveryStopped uses the null case to decide whether to start a new scan.
        /// </summary>
        private CancellationTokenSource? _detectTokenSource;
        /// <summary>
        /// Service-lifetime observer of the current provider. WhenCurrentProviderChanged swaps it
        /// whenever the provider changes, so termination events always come from the active
        /// locator.
        /// </summary>
        private IGeoLocatorLifecycleObserver? _geoLocatorLifecycleObserver;
        private AsyncRelayCommand? _navigateToAdditionalSettingsCommand;
        /// <summary>
        /// Backing store for NtripProfile. The property setter moves the PropertyChanged
        /// subscription to the new value and disposes the value it replaces.
        /// </summary>
        private NtripProfileConnectionViewModel? _ntripProfile;
        /// <summary>
        /// Set when the locator service is terminated while no connection-lost toast is showing. On
        /// Android it suppresses the next connection-lost toast. It is cleared when listening
        /// resumes or the current provider changes.
        /// </summary>
        private bool _underlyingLocatorServiceHasBeenDestroyed;
        /// <summary>
        /// Held only on Android, so that a later service termination can dismiss the toast that
        /// reported the lost connection.
        /// </summary>
        private ToastNotification? _connectionLostNotification;

        /// <summary>
        /// Pseudo-entry placed last in the RTK list. Selecting it opens the add or manage screens
        /// instead of choosing a correction source.
        /// </summary>
        private readonly AddOrManageRtkProviderOption _addOrManageRtkProviderOption;
        /// <summary>
        /// The constructor and UpdateAvailableRtkProviders are the only writers, and both build the
        /// list with the subscription option first and the add/manage option last, with any NTRIP
        /// profile options between them.
        /// </summary>
        private List<RtkProviderOption>? _rtkProviders;
        /// <summary>
        /// The last real RTK choice. It is restored after the add/manage screen opens, because
        /// picking that entry must not stay as the selection.
        /// </summary>
        private RtkProviderOption? _lastSelectedRtkProvider;
        /// <summary>
        /// The first expiring-subscription warning of this view model's lifetime is shown as a
        /// banner; later ones are shown as toasts.
        /// </summary>
        private bool _rtkExpirationBannerShown;

        public GnssConfigurationViewModel(
            IApplication app,
            IGeolocationManager geoLocationManager,
            IAppSettings appSettings,
            ITrialManager trialManager,
            IGeometryMeasurements geometryMeasurements,
            IAnalytics analytics,
            ILogger logger,
            IAccountManager accountManager,
            IRtkServiceApiClient rtkApiClient,
            NativeBluetoothDiscoveryViewModel bluetoothDiscoveryViewModel)
            : base(logger)
        {
            _app = app;
            // Only the settings dependency is null-checked; the other dependencies are
            // dereferenced directly during construction or later.
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _trialManager = trialManager;
            _analytics = analytics;
            _accountManager = accountManager;
            _rtkApiClient = rtkApiClient;

            GeoLocationManager = geoLocationManager;
            // Attached for the whole lifetime of the view model, not only while the screen is
            // visible, so connection loss is reported and state stays current; Dispose detaches
            // it.
            GeoLocationManager.IsListeningChanged += WhenIsListeningChanged;
            GeometryMeasurements = geometryMeasurements;
            BluetoothDiscoveryViewModel = bluetoothDiscoveryViewModel;
            BluetoothDiscoveryViewModel.DiscoveryAndPairingFinished += OnDiscoveryAndPairingFinished;
            BluetoothDiscoveryViewModel.DiscoveryFailed += OnDiscoveryStopped;
            _rtkApiClient.SessionStateChanged += OnRtkSessionStateChanged;

            // The indexer assumes an RTK license manager is registered; the same entry is used
            // again to detach the handler in Dispose and to acquire licenses in
            // ToggleJuniperRtkStreaming.
            _accountManager.LicenseAssignmentManagers[TargetProduct.Rtk].AcquireLicenseCompleted += OnAcquireLicenseCompleted;
            // The status object is tied to this view model's disposal and shares the manager and
            // RTK client, so its text follows the same connection state.
            Status = new GnssStatusInfo(_app, _appSettings, GeoLocationManager, geometryMeasurements, logger, _rtkApiClient).DisposeWith(this);

            _addOrManageRtkProviderOption = new AddOrManageRtkProviderOption(_appSettings);
            // Starts with no NTRIP profile entries; UpdateAvailableRtkProviders inserts them
            // between these two options once settings are read.
            _rtkProviders = [_juniperRtkProvider, _addOrManageRtkProviderOption];

            // Each change to the stored NTRIP profiles rebuilds the RTK provider list; the
            // subscription ends when this view model is disposed.
            _appSettings.OnSettingChanged(s => s.NtripProfiles, OnNtripProfilesChanged).DisposeWith(this);

            // Seeds the flag directly from the manager, because the listening event only reports
            // later changes.
            IsConnected = GeoLocationManager.IsListening;
        }

        public GnssStatusInfo Status { get; }

        /// <summary>
        /// Lowercased once at construction, so it does not follow a later change of UI culture.
        /// </summary>
        public string SettingsButtonText { get; } = StringResources.LocationSettings.ToLower();

        /// <summary>
        /// async void because it is an event handler. Only failed acquisitions produce a warning.
        /// The toast runs inside the event args' HandleAsync, which lets the raiser observe the
        /// async work.
        /// </summary>
        private async void OnAcquireLicenseCompleted(object? sender, AcquireLicenseEventArgs args)
        {
            if (!args.Succeeded)
            {
                await args.HandleAsync(async () =>
                {
                    await ToastNotification.ShowWarning(
                        StringResources.GnssConfig_UnableToAcquireRtkLicense);
                });
            }
        }

        private void OnRtkSessionStateChanged(object? sender, RtkSessionStateChangedEventArgs e)
        {
            // Both properties are computed from the session, so they are raised by hand. Raising
            // RtkConnected also triggers InvalidateState through the OnPropertyChanged override.
            OnPropertyChanged(nameof(RtkConnected));
            OnPropertyChanged(nameof(RtkToggleButtonIcon));
        }

        private async void OnDiscoveryStopped(object? sender, AsyncEventArgs e)
        {
            // A null token source means no detection is running, so a failed Bluetooth discovery
            // restarts provider detection. While one is already in progress, it is left to finish.
            if (_detectTokenSource is null)
            {
                await e.HandleAsync(async () =>
                {
                    await DetectProviders();
                }).ConfigureAwait(false);
            }
        }

        private async void OnDiscoveryAndPairingFinished(object? sender, AsyncEventArgs e)
        {
            // After pairing, detection is rerun so the newly paired device appears in
            // AvailableProviders.
            await e.HandleAsync(async () =>
            {
                await ToastNotification.ShowSuccess(StringResources.GnssConfig_PairingSuccessful);
                await DetectProviders();
            }).ConfigureAwait(false);
        }

        public IReadOnlyList<GeoLocatorOption> AvailableProviders
        {
            get
            {
                // Returns a snapshot copy taken under the list's lock, because detection handlers
                // and UpdateAvailableProviders add, remove and clear entries while bindings read
                // this property.
                lock (_providersSource) return _providersSource.ToArray();
            }
        }

        public IReadOnlyList<RtkProviderOption>? AvailableRtkProviders => _rtkProviders;

        public RtkProviderOption? SelectedRtkProvider
        {
            get => _selectedRtkProvider;
            set
            {
                // Nothing happens when the value is unchanged. The add/manage entry opens its
                // screen without awaiting, and that flow later restores _lastSelectedRtkProvider.
                // A real choice is remembered and the profile rebuilt with setRtkProvider false,
                // so the list refresh cannot overwrite what the user just picked. Null does
                // neither.
                if (SetProperty(ref _selectedRtkProvider, value))
                {
                    if (Equals(value, _addOrManageRtkProviderOption))
                    {
                        ShowAddOrManageNtripProfileCommand.ExecuteAsync().SafeFireAndForget();
                    }
                    else
                    {
                        if (value is not null)
                        {
                            _lastSelectedRtkProvider = value;
                            UpdateNtripProfile(setRtkProvider: false);
                        }
                    }
                }
            }
        }

        [ObservableProperty]
        public partial bool CanChangeProvider { get; private set; } = true;

        /// <summary>
        /// Disabled while a connect or disconnect is in progress; Close repeats the same check for
        /// callers that bypass the command.
        /// </summary>
        public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close, () => !IsToggling);

        [ObservableProperty]
        public partial GnssPosition? CurrentPosition { get; private set; }


        // ---------- Ntrip ----------
        [RelayCommand]
        private async Task ToggleRtkStreaming()
        {
            // Dispatches on the kind of RTK option selected: the subscription option, the
            // add/manage pseudo-entry, or a saved NTRIP profile. Without a selection, it only
            // warns.
            try
            {
                if (SelectedRtkProvider is null)
                {
                    await ToastNotification.ShowWarning(StringResources.GnssConfig_RtkProviderMustBeSelected);
                    return;
                }

                // 1. ProviderModel RTK profiles
                if (SelectedRtkProvider is JuniperRtkProviderOption)
                {
                    await ToggleJuniperRtkStreaming();
                }
                else if (SelectedRtkProvider is AddOrManageRtkProviderOption)
                {
                    await ShowAddOrManageNtripProfile();
                }
                else
                {
                    await ToggleNtripStreaming(); // 2. Configured RTK profile
                }
            }
            finally
            {
                // Runs even when toggling throws. While a profile is connected, it is persisted as
                // the last selected profile with its success flag, which
                // UpdateAvailableRtkProviders later uses to auto-select it. Settings are saved
                // only when the stored id or flag actually differs.
                var connectedProfile = NtripProfile?.Profile;
                if (NtripProfile?.IsConnected == true && connectedProfile != null)
                {
                    var ntripSettings = NtripSettingsExtensions.DeserializeNtripSettings(_appSettings);
                    if (ntripSettings.LastSelectedProfileId != connectedProfile.Id ||
                        !ntripSettings.NtripSuccessfullyConnectedWithLastSelectedProfile)
                    {
                        Logger.LogDebug("Updating last selected NTRIP profile to {0}", connectedProfile.ProfileName);
                        ntripSettings.LastSelectedProfileId = connectedProfile.Id;
                        ntripSettings.NtripSuccessfullyConnectedWithLastSelectedProfile = true;
                        await ntripSettings.Save(_appSettings);
                    }
                }
            }
        }

        [RelayCommand]
        private async Task ShowAddOrManageNtripProfile()
        {
            // Captured before any screen is hidden, because the AfterHidden callback below uses it
            // to reshow this screen.
            var message = Message;

            // Another screen above this one, such as a pick list bound to the selection, is hidden
            // first so the selection can be updated once the editor closes. Screens that are
            // neither messages nor have a type name containing PickList are left open.
            if (_app.Ioc.Get<IViewNavigation>()?.CurrentScreen is { } pickListSelector &&
                !ReferenceEquals(pickListSelector, message))
            {
                // In case this is a message with a picklist bound to SelectedProvider,
                // We'll dismiss it to allow updating SelectedProvider.
                if (pickListSelector.Type == ScreenRequestType.Message ||
                    pickListSelector.GetType().Name.ContainsIgnoreCase("PickList"))
                {
                    Logger.LogDebug("Hiding picklist selector {0}", pickListSelector);
                    await pickListSelector.TryHide();
                }
            }

            await message.TryHide();

            // The editor is shown only when the current source is a GNSS receiver. Otherwise this
            // screen has been hidden and the RTK selection is not restored.
            if (GeoLocationManager.CurrentProvider is IGnssReceiverGeoLocator { } receiverGeoLocator)
            {
                Logger.LogDebug("Showing add NTRIP profile");
                var originalNtripSettings = NtripSettingsExtensions.DeserializeNtripSettings(_appSettings);
                Guid? autoSelectLastProfile = null;

                // The add/manage entry decides which screen opens: an editor for a new, empty
                // profile, or the profile manager.
                ScreenChangeMessage editor = _addOrManageRtkProviderOption.IsAddButton
                    ? new EditNtripProfileMessage(new NtripProfile())
                    : new ManageNtripProfilesScreenMessage();

                // While the editor is open, any settings save that changes the last selected
                // profile id records that id, so the profile created or chosen there can be
                // auto-selected afterwards.
                var settingsObserver = _appSettings.OnSettingChanged(settings => settings.NtripProfiles, ntripProfiles =>
                {
                    var updatedSettings = NtripSettingsExtensions.DeserializeNtripSettings(ntripProfiles);
                    if (updatedSettings.LastSelectedProfileId != originalNtripSettings.LastSelectedProfileId)
                    {
                        autoSelectLastProfile = updatedSettings.LastSelectedProfileId;
                    }
                });

                // When the editor closes, this screen is reshown unless it is already showing or
                // about to show. The recorded profile is selected if the rebuilt list contains it,
                // and the settings observer is disposed so it stops firing.
                editor.AfterHidden(async a =>
                {
                    if (message is not null && !message.IsShowRequested && !message.IsShowing)
                    {
                        await message.Show();
                    }

                    // Auto-select new profiles once they're setup (in editor or manager)
                    if (autoSelectLastProfile is not null)
                    {
                        if (AvailableRtkProviders?.OfType<NtripProviderOption>().FirstOrDefault(p => p.Profile.Id == autoSelectLastProfile) is { } addedProvider)
                        {
                            SelectedRtkProvider = addedProvider;
                        }
                    }

                    settingsObserver.Dispose();
                });

                await editor.Show();

                // Resets the pseudo-entry and falls back to the previous real choice. The
                // AfterHidden callback can later replace this with the newly saved profile.
                _addOrManageRtkProviderOption.IsSelected = false;
                SelectedRtkProvider = _lastSelectedRtkProvider;
            }

        }

        public IGeolocationManager GeoLocationManager { get; }
        public IGeometryMeasurements GeometryMeasurements { get; }

        /// <summary>
        /// Guarded by locking on the list itself. Each reader and writer in this class takes that
        /// lock, including the detection event handlers.
        /// </summary>
        private readonly List<GeoLocatorOption> _providersSource = [];

        [ObservableProperty]
        public partial bool IsConnected { get; private set; }

        [ObservableProperty]
        public partial bool IsDetecting { get; private set; }

        /// <summary>
        /// Has no change notification. Its setter only refreshes CloseCommand, so closing is
        /// disabled during a connect or disconnect.
        /// </summary>
        public bool IsToggling
        {
            get => _isToggling;
            private set
            {
                _isToggling = value;
                _closeCommand?.InvalidateCanExecute();
            }
        }

        /// <summary>
        /// Fixed instance that stays first in the RTK list; it is also the default selection and
        /// the fallback when a profile is removed.
        /// </summary>
        private readonly JuniperRtkProviderOption _juniperRtkProvider = new();

        public NativeBluetoothDiscoveryViewModel BluetoothDiscoveryViewModel { get; }

        public AsyncRelayCommand NavigateToAdditionalSettingsCommand =>
            _navigateToAdditionalSettingsCommand ??= new AsyncRelayCommand(NavigateToAdditionalSettings);

        public NtripProfileConnectionViewModel? NtripProfile
        {
            get => _ntripProfile;
            private set
            {
                // The old instance is kept so that its handler can be detached, and so that it is
                // disposed only when a different object replaces it.
                var old = _ntripProfile;

                if (SetProperty(ref _ntripProfile, value))
                {
                    if (old != null)
                    {
                        old.PropertyChanged -= OnNtripProfilePropertyChanged;

                        if (!ReferenceEquals(old, value))
                        {
                            old.Dispose();
                        }
                    }
                    if (value != null)
                    {
                        value.PropertyChanged += OnNtripProfilePropertyChanged;
                    }
                    // RtkConnected depends on the profile's connection. Raising it also runs
                    // InvalidateState through the OnPropertyChanged override.
                    OnPropertyChanged(nameof(RtkConnected));
                }
            }
        }

        private void OnNtripProfilePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The names of this class's IsConnected and Status properties are compared with the
            // profile's property names, so only connection or status changes of the profile
            // refresh the icon, the flags and the profile itself.
            if (e.PropertyName is nameof(IsConnected) or nameof(Status))
            {
                OnPropertyChanged(nameof(RtkToggleButtonIcon));
                OnPropertyChanged(nameof(RtkConnected));
                InvalidateState();
                UpdateNtripProfile();
            }
        }

        /// <summary>
        /// Loop while either RTK path is connected or joined, Info when the current source cannot
        /// do RTK, otherwise Rtk. For example, with no active session, no connected profile and
        /// SupportsRtk false, the icon is Info.
        /// </summary>
        public AppIcon RtkToggleButtonIcon => NtripProfile?.IsConnected == true ||
                                              _rtkApiClient.ActiveSession?.State is NtripState.CorrectionsApplied or NtripState.Joined
            ? AppIcon.Loop
            : !SupportsRtk
                ? AppIcon.Info
                : AppIcon.Rtk;

        public GeoLocatorOption? SelectedProvider
        {
            get => _selectedProvider;
            set
            {
                var previous = _selectedProvider;

                // Nothing happens when the value is unchanged. A new option that wraps the same
                // provider name or the same locator, as after a list rebuild, also returns early
                // so no prompt or refresh follows.
                if (SetProperty(ref _selectedProvider, value))
                {
                    if (string.Equals(value?.Locator.ProviderName, previous?.Locator.ProviderName)
                        || previous?.Locator == value?.Locator)
                    {
                        return;
                    }

                    Logger.LogDebug("Updating selected provider from {previous} to {selected}", previous, value);

                    InvalidateState();
                    UpdateNtripProfile();

                    // Switching away from the source that is currently listening asks the user to
                    // disconnect first. Cancel sets the selection back; in that nested call the
                    // listening provider is the new value rather than the previous one, so no
                    // second prompt appears.
                    if (GeoLocationManager.IsListening &&
                        GeoLocationManager.ProviderName == previous?.Locator.ProviderName)
                    {
                        UserNotification.ShowNormal(
                            string.Format(StringResources.GnssConfig_DisconnectFromProvider, previous),
                            StringResources.GnssConfig_ChangeLocationSource,
                            NotificationAction.ForAction(async () =>
                            {
                                try
                                {
                                    // Marks the disconnect as a toggle, so WhenIsListeningChanged
                                    // does not report it as a lost connection and Close stays
                                    // blocked until it finishes.
                                    IsToggling = true;
                                    await GeoLocationManager.StopListeningAsync();
                                    InvalidateState();
                                    UpdateNtripProfile();

                                }
                                finally
                                {
                                    IsToggling = false;
                                }
                            }, StringResources.GnssConfig_Disconnect, isDestructive: true),
                            NotificationAction.ForAction(
                                () => SelectedProvider = previous, StringResources.Cancel, isDestructive: true)).SafeFireAndForget();
                    }
                }
            }
        }

        [ObservableProperty]
        public partial bool StartingRtkStreaming { get; set; }

        [ObservableProperty]
        public partial bool SupportsRtk { get; set; }

        [ObservableProperty]
        public partial bool CanChangeRtkProvider  { get; private set; } = true;

        private void InvalidateStatus(GnssPosition? position = null)
        {
            Status.InvalidateStatusText(position);
            // The source can be changed only while nothing is listening.
            CanChangeProvider = !GeoLocationManager.IsListening;
        }

        /// <summary>
        /// Created on first use and then reused through the property's backing field.
        /// </summary>
        public AsyncRelayCommand ToggleButtonCommand => field ??= new(Toggle);

        [RelayCommand]
        private async Task DetectProviders()
        {
            // Cancels any running scan and waits for its cleanup, then starts a new scan without
            // awaiting it. The task is stored so a later cancellation can wait for it.
            await CancelDetection();
            _detectionTask = RunDetect();
        }

        private static bool IsProviderMatch(IGeoLocator l, SerialPortInfo? portInfo)
        {
            // Compares a locator with saved port info. A locator without port info matches only by
            // ProviderName equal to the saved DisplayName. One with port info tries DeviceId, then
            // DisplayName, then ProviderName, case-insensitively, and skips empty values. For
            // example, a device with an empty DeviceId and DisplayName "COM3" matches saved info
            // whose DisplayName is "com3".
            if (l is not IPortInfoGeoLocator { } portInfoGeoLocator)
            {
                return !string.IsNullOrEmpty(l.ProviderName) &&
                       string.Equals(l.ProviderName, portInfo?.DisplayName, StringComparison.OrdinalIgnoreCase);
            }

            var deviceId = portInfoGeoLocator.PortInfo?.DeviceId;
            var displayName = portInfoGeoLocator.PortInfo?.DisplayName;

            if (!string.IsNullOrEmpty(deviceId))
            {
                if (string.Equals(deviceId, portInfo?.DeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(displayName))
            {
                if (string.Equals(displayName, portInfo?.DisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(l.ProviderName))
            {
                return
                    string.Equals(l.ProviderName, portInfo?.DisplayName, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Initializes this instance to reflect the current settings.
        /// </summary>
        public override async Task OnAppeared(GnssConfigurationMessage? message)
        {
            await base.OnAppeared(message).ConfigureAwait(false);

            // Refreshes the flags and the RTK profile before attaching the position and provider
            // handlers, so the first bindings reflect the current connection.
            InvalidateState();
            UpdateNtripProfile();
            GeoLocationManager.PositionChanged += OnPositionChanged;
            GeoLocationManager.CurrentProviderChanged += WhenCurrentProviderChanged;

            // Four cases. An existing selection with a current provider, or with more than one
            // detected provider, is kept as is. A running detection returns early, which also
            // skips the RTK default below. A listening provider only rebuilds the list. Anything
            // else starts discovery on the thread pool without awaiting it.
            if (SelectedProvider is not null &&
                (GeoLocationManager.CurrentProvider is not null ||
                 GeoLocationManager.LastDetectedProviders?.Count > 1))
            {
                // pass
            }
            else if (IsDetecting)
            {
                Logger.LogInformation("Detection already in progress");
                return;
            }
            else if (GeoLocationManager.CurrentProvider?.IsListening == true)
            {
                UpdateAvailableProviders();
            }
            else
            {
                Logger.LogDebug("Discovering available providers");
                Task.Run(StartLocationProviderDiscovery).SafeFireAndForget(Logger);
            }

            // Defaults the RTK choice to the subscription option the first time the screen
            // appears.
            if (SelectedRtkProvider is null)
            {
                SelectedRtkProvider = _juniperRtkProvider;
            }
        }

        // ---------- Lifecycle ----------
        public override async Task OnDisappearing(GnssConfigurationMessage? message, CancelEventArgs cancelEventArgs)
        {
            // Stops position updates while hidden and waits for any detection to finish
            // cancelling. CurrentProviderChanged stays attached until Dispose.
            GeoLocationManager.PositionChanged -= OnPositionChanged;

            await CancelDetection().ConfigureAwait(false);
            await base.OnDisappearing(message, cancelEventArgs).ConfigureAwait(false);

            Logger.LogDebug("Exiting GNSS config");
        }

        protected override void Dispose(bool disposing)
        {
            // The base class disposes first. The disposing branch then detaches each handler
            // attached in the constructor and in OnAppeared, and releases the detection token, the
            // RTK profile and the add/manage option.
            base.Dispose(disposing);

            if (disposing)
            {
                _connectionLostNotification = null;
                if (_geoLocatorLifecycleObserver != null)
                {
                    _geoLocatorLifecycleObserver.LocatorServiceTerminated -= WhenLocatorServiceTerminated;
                    _geoLocatorLifecycleObserver = null;
                }

                GeoLocationManager.PositionChanged -= OnPositionChanged;
                GeoLocationManager.IsListeningChanged -= WhenIsListeningChanged;
                GeoLocationManager.CurrentProviderChanged -= WhenCurrentProviderChanged;

                _detectTokenSource?.Dispose();
                _detectTokenSource = null;

                NtripProfile?.Dispose();
                NtripProfile = null;

                BluetoothDiscoveryViewModel.DiscoveryAndPairingFinished -= OnDiscoveryAndPairingFinished;
                BluetoothDiscoveryViewModel.DiscoveryFailed -= OnDiscoveryStopped;
                _rtkApiClient.SessionStateChanged -= OnRtkSessionStateChanged;

                _accountManager.LicenseAssignmentManagers[TargetProduct.Rtk].AcquireLicenseCompleted -= OnAcquireLicenseCompleted;
                _addOrManageRtkProviderOption.Dispose();
            }
        }

        private async Task CancelDetection()
        {
            try
            {
                // Cancels only a live, uncancelled source. A failure here, for example from a
                // source that is already disposed, is logged, and the field is cleared regardless.
                if (_detectTokenSource is { IsCancellationRequested: false } x)
                {
                    await x.CancelAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex, "GNSS provider detection was not cancelled");
            }

            _detectTokenSource = null;

            // Awaiting the task means callers resume only after RunDetect has detached its
            // handlers and reset IsDetecting.
            if (_detectionTask is { } detectionTask)
            {
                await detectionTask;
                _detectionTask = null;
            }
        }
        // ---------- Commands ----------

        private async Task<bool> Close()
        {
            // The boolean tells NavigateToAdditionalSettings whether the screen really closed, so
            // it does not open settings during a toggle.
            if (IsToggling)
            {
                // Do not allow closing until the toggle process finishes.
                return false;
            }
            await Message.TryHide();
            return true;
        }

        private IGeoLocator? FindPreferredProvider()
        {
            // Fallback order: the current provider, else the first detected one. When settings
            // hold saved port info that matches a detected provider, that provider wins.
            var lastProviderPortInfoJson = _appSettings.GeoLocator;
            var preferred = GeoLocationManager.CurrentProvider ?? GeoLocationManager.LastDetectedProviders?.FirstOrDefault();

            if (string.IsNullOrEmpty(lastProviderPortInfoJson))
            {
                return preferred;
            }

            if (FindProviderMatch(lastProviderPortInfoJson, GeoLocationManager.LastDetectedProviders, out var l))
            {
                return l;
            }

            return preferred;
        }

        private bool FindProviderMatch(
            string lastProviderPortInfoJson,
            IEnumerable<IGeoLocator>? providers,
            out IGeoLocator? geoLocator)
        {
            // Blank saved info or a missing provider list yields no match. Invalid JSON is logged
            // and also yields no match instead of throwing.
            if (string.IsNullOrWhiteSpace(lastProviderPortInfoJson) || providers is null)
            {
                geoLocator = null;
                return false;
            }

            try
            {
                var portInfo = JsonConvert.DeserializeObject<SerialPortInfo>(lastProviderPortInfoJson);
                if (providers.FirstOrDefault(l => IsProviderMatch(l, portInfo)) is { } provider)
                {
                    geoLocator = provider;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Could not get the last used locator serial port info");
            }

            geoLocator = null;
            return false;
        }

        // ---------- Core helpers ----------

        private void InvalidateState(GnssPosition? position = null)
        {
            // Setting IsConnected can re-enter this method through the OnPropertyChanged override.
            // Generated setters raise only on a real change, so the recursion stops after one
            // nested call.
            IsConnected = GeoLocationManager.IsListening;
            _navigateToAdditionalSettingsCommand?.InvalidateCanExecute();
            InvalidateStatus(position);
            // RTK is supported only when the current source is a GNSS receiver that supports NTRIP
            // and whose receiver is connected.
            SupportsRtk = GeoLocationManager.CurrentProvider is IGnssReceiverGeoLocator { Receiver.SupportsNtrip: true, Receiver.IsConnected: true };
            // The RTK source is locked while any correction stream is connected or starting, and
            // also while no location source is connected. For example, connected with no stream
            // running gives true.
            CanChangeRtkProvider = NtripProfile?.IsConnected != true && !StartingRtkStreaming && !RtkConnected && IsConnected;
        }

        private bool IsLastConnectedProvider(IGeoLocator geoLocator)
        {
            // Reuses the saved-info matcher with a one-item sequence, so a single detected locator
            // is tested by the same rules as in FindPreferredProvider.
            return FindProviderMatch(_appSettings.GeoLocator, Enumerable.Repeat(geoLocator, 1), out _);
        }

        private async Task NavigateToAdditionalSettings()
        {
            // Opens settings only after this screen actually closed. A real close of the settings
            // screen, not a temporary hide, reopens a fresh configuration screen.
            var closed = await Close().ConfigureAwait(false);
            if (closed)
            {
                var msg = new LocationSourceSettingsMessage();
                msg.AfterHidden(async m =>
                {
                    if (!m.IsTemporarilyHidden)
                    {
                        await new GnssConfigurationMessage().Show().ConfigureAwait(false);
                    }
                });

                await msg.Show().ConfigureAwait(false);
            }
        }

        private void OnPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
        {
            // Stores the fix for bindings and passes it to the status text, so the text can show
            // position details.
            CurrentPosition = e.Position;
            InvalidateState(e.Position);
        }

        private void WhenCurrentProviderChanged(object? sender, EventArgs e)
        {
            // Detaches from the previous provider's termination event before attaching to the new
            // one, so a stale service cannot set the destroyed flag for the new provider.
            if (_geoLocatorLifecycleObserver != null)
            {
                _geoLocatorLifecycleObserver.LocatorServiceTerminated -= WhenLocatorServiceTerminated;
                _geoLocatorLifecycleObserver = null;
            }

            _underlyingLocatorServiceHasBeenDestroyed = false;
            if (GeoLocationManager.CurrentProvider is IGeoLocatorLifecycleObserver geoLocatorLifecycleObserver)
            {
                _geoLocatorLifecycleObserver = geoLocatorLifecycleObserver;
                geoLocatorLifecycleObserver.LocatorServiceTerminated += WhenLocatorServiceTerminated;
            }

        }

        private void WhenLocatorServiceTerminated(object? sender, EventArgs e)
        {
            // Without a visible connection-lost toast, the termination is only remembered, so
            // WhenIsListeningChanged suppresses the toast that would follow. A toast that is
            // already showing is dismissed instead.
            if (!(_connectionLostNotification is { IsDismissed: false }))
            {
                _underlyingLocatorServiceHasBeenDestroyed = true;
                return;
            }

            _connectionLostNotification.Dismiss();
            _connectionLostNotification = null;

        }

        private async Task RememberGeoLocator(IGeoLocator locator)
        {
            // Saves enough to find the provider again: port-based locators keep their own port
            // info, NMEA locators store their provider name with the interface name as DeviceId,
            // and others store their type's full name as DeviceId with the provider name.
            // FindProviderMatch reads this back on the next detection.
            SerialPortInfo? portInfo = null;
            if (locator is IPortInfoGeoLocator { } portInfoGeoLocator)
            {
                portInfo = portInfoGeoLocator.PortInfo;
            }
            else if (locator is INmeaGeoLocator { } nmeaGeoLocator)
            {
                portInfo = new SerialPortInfo
                {
                    DisplayName = nmeaGeoLocator.ProviderName,
                    DeviceId = nameof(INmeaGeoLocator),
                    PortName = nmeaGeoLocator.DataProvider?.GetType().Name
                };
            }
            else if (locator is not null)
            {
                portInfo = new SerialPortInfo { DeviceId = locator.GetType().FullName, DisplayName = locator.ProviderName };
            }

            if (portInfo is not null)
            {
                _appSettings.GeoLocator = JsonConvert.SerializeObject(portInfo);
                await _appSettings.Save();
            }
        }

        private async Task RunDetect(bool isAutoDetect = false)
        {
            // A second call while a scan runs returns at once without cancelling the first.
            if (IsDetecting)
                return;

            IsDetecting = true;

            try
            {
                lock (_providersSource)
                {
                    // Each scan starts from an empty list; the handlers below refill it as
                    // providers report in.
                    _providersSource.Clear();
                }

                if (_detectTokenSource is not null)
                {
                    Logger.LogWarning("previous detection may not have completed");
                    _detectTokenSource?.Dispose();
                }

                _detectTokenSource = new CancellationTokenSource();
                // Kept in a local so the finally block disposes this scan's own source, and clears
                // the field only if no newer scan has replaced it.
                var cancellationTokenSource = _detectTokenSource;

                // Wraps each detected provider in an option and may select it. Auto-selection
                // applies when nothing is selected, or in an auto-detect run while the selected
                // locator is current but not listening. It also needs saved port info that matches
                // this provider.
                void OnProviderDetected(object? sender, ProviderEventArgs args)
                {
                    try
                    {
                        var provider = new GeoLocatorOption(args.Provider);
                        lock (_providersSource)
                        {
                            _providersSource.Add(provider);
                        }

                        OnPropertyChanged(nameof(AvailableProviders));

                        var autoSelectPreferredProvider = SelectedProvider is null;
                        if (!GeoLocationManager.IsListening &&
                            GeoLocationManager.CurrentProvider == SelectedProvider?.Locator &&
                            isAutoDetect)
                        {
                            autoSelectPreferredProvider = true;
                        }

                        if (autoSelectPreferredProvider &&
                            !string.IsNullOrWhiteSpace(_appSettings.GeoLocator) &&
                            IsLastConnectedProvider(args.Provider))
                        {
                            SelectedProvider = provider;
                        }
                    }
                    catch (ArgumentNullException ex)
                    {
                        Logger.LogError(ex, "Failed to add detected provider " + args.ProviderName);
                        ToastNotification.ShowError(StringResources.GnssConfig_DetectionFailed);
                    }
                }

                // Only port-based providers are handled. An option with the same DeviceId is
                // replaced by one for the new locator object, unless it already wraps that object.
                // When no option matches, the provider is added.
                void OnProviderUpdated(object? sender, ProviderEventArgs args)
                {
                    var updatedProvider = args.Provider as IPortInfoGeoLocator;
                    if (updatedProvider is not null)
                    {
                        lock (_providersSource)
                        {
                            if (_providersSource.FirstOrDefault(i => i.Locator is IPortInfoGeoLocator geoLocator
                                && string.Equals(geoLocator.PortInfo.DeviceId, updatedProvider.PortInfo.DeviceId)) is { } previousOption)
                            {
                                if (previousOption.Locator == args.Provider)
                                {
                                    return;
                                }

                                _providersSource.Remove(previousOption);
                            }
                            _providersSource.Add(new GeoLocatorOption(args.Provider));
                        }
                        OnPropertyChanged(nameof(AvailableProviders));
                    }
                }

                // Removes the option whose port DeviceId matches. Providers without port info are
                // ignored here, so they stay listed until the next scan clears the list.
                void OnProviderRemoved(object? sender, ProviderEventArgs args)
                {
                    var removedProvider = args.Provider as IPortInfoGeoLocator;
                    if (removedProvider is not null)
                    {
                        lock (_providersSource)
                        {
                            if (_providersSource.FirstOrDefault(i => i.Locator is IPortInfoGeoLocator geoLocator
                                && string.Equals(geoLocator.PortInfo.DeviceId, removedProvider.PortInfo.DeviceId)) is { } provider)
                            {
                                _providersSource.Remove(provider);
                            }
                        }
                        OnPropertyChanged(nameof(AvailableProviders));
                    }
                }

                GeoLocationManager.ProviderDetected += OnProviderDetected;
                GeoLocationManager.ProviderUpdated += OnProviderUpdated;
                GeoLocationManager.ProviderRemoved += OnProviderRemoved;

                try
                {
                    // Cancellation and disposal end the scan quietly. Other exceptions propagate
                    // after the finally block has detached the handlers and reset IsDetecting.
                    await GeoLocationManager.DetectAvailableProviders(_detectTokenSource!.Token);
                }
                catch (TaskCanceledException)
                {
                    Logger.LogDebug("Detection was cancelled");
                }
                catch (OperationCanceledException)
                {
                    Logger.LogDebug("Detection was cancelled");
                }
                catch (ObjectDisposedException)
                {
                    // This can happen when the app terminates or reconfigures,
                    // such as when changing the default auth account.
                    Logger.LogWarning("Detection was cancelled");
                }
                finally
                {
                    GeoLocationManager.ProviderDetected -= OnProviderDetected;
                    GeoLocationManager.ProviderUpdated -= OnProviderUpdated;
                    GeoLocationManager.ProviderRemoved -= OnProviderRemoved;
                    // The handlers are detached before the source is disposed, so a late event
                    // cannot add options after this scan has ended.
                    cancellationTokenSource.Dispose();

                    if (ReferenceEquals(_detectTokenSource, cancellationTokenSource))
                    {
                        _detectTokenSource = null;
                    }
                }
            }
            finally
            {
                Logger.LogDebug("Finished location provider detection");
                IsDetecting = false;
            }
        }

        /// <summary>
        /// Runs auto-detection unless a provider is already listening, or unless a user-defined
        /// NMEA provider is current and providers were detected before. Otherwise the list is
        /// rebuilt from the manager. When detection ends with a selection, or with a changed
        /// selection, the method returns before the rebuild.
        /// </summary>
        private async Task StartLocationProviderDiscovery() // important to not be async void
        {
            try
            {
                try
                {
                    if (GeoLocationManager.CurrentProvider?.IsListening != true)
                    {
                        if (GeoLocationManager.CurrentProvider is INmeaGeoLocator { NmeaProcessor: not null } &&
                            GeoLocationManager.LastDetectedProviders?.Count > 0)
                        {
                            Logger.LogDebug("User defined provider is already selected {CurrentProviderProviderName}", GeoLocationManager.CurrentProvider?.ProviderName);
                        }
                        else
                        {
                            Logger.LogInformation("Detecting location providers on appeared");
                            var previousSelection = SelectedProvider;
                            _detectionTask = RunDetect(isAutoDetect: true);
                            await _detectionTask;

                            if (SelectedProvider is not null || SelectedProvider != previousSelection)
                            {
                                Logger.LogDebug("Discovery finished byt a device was already selected");
                                return;
                            }
                        }
                    }

                    UpdateAvailableProviders();
                }
                catch (OperationCanceledException ex)
                {
                    Logger.LogDebug(ex, "Cancelled location provider detection");
                }
            }
            finally
            {
                // When no provider was selected, the preferred provider is chosen from the current
                // list. The second null check inside the lock covers a selection made meanwhile by
                // a detection handler.
                if (SelectedProvider is null)
                {
                    Logger.LogDebug("Location provider was not automatically detected");
                    var preferred = FindPreferredProvider();
                    if (preferred is not null)
                    {
                        Logger.LogDebug("Selecting a default location provider: {PreferredProviderName}", preferred.ProviderName);
                        lock (_providersSource)
                        {
                            if (SelectedProvider is null)
                            {
                                SelectedProvider = _providersSource.FirstOrDefault(o => o.Locator == preferred);
                            }
                        }
                    }
                }
            }
        }

        private void UpdateAvailableProviders()
        {
            // Rebuilds the list from the last detection result and adds the current provider if no
            // entry shares its name. When the current provider is listening, it is selected, so
            // the picker shows the connected source.
            lock (_providersSource)
            {
                _providersSource.Clear();

                var detectedProviders = GeoLocationManager.LastDetectedProviders;

                if (detectedProviders != null && detectedProviders.Count > 0)
                {
                    _providersSource.AddRange(detectedProviders.Select(p => new GeoLocatorOption(p)));
                }

                if (GeoLocationManager.CurrentProvider is { } preferred)
                {
                    // Matching is by provider name rather than by object, so a current provider
                    // that was detected again is not listed twice.
                    var item = _providersSource.FirstOrDefault(i => string.Equals(i.Locator.ProviderName, GeoLocationManager.ProviderName));
                    if (item is null)
                    {
                        var preferredProvider = new GeoLocatorOption(preferred);
                        _providersSource.Add(preferredProvider);
                    }

                    if (preferred.IsListening)
                    {
                        if (SelectedProvider?.Locator != preferred)
                        {
                            SelectedProvider = _providersSource.FirstOrDefault(o => o.Locator == GeoLocationManager.CurrentProvider);
                        }
                    }
                }
            }

            // Raised after the lock is released, so bindings that read AvailableProviders do not
            // wait on this method.
            OnPropertyChanged(nameof(AvailableProviders));
        }

        private async Task Toggle()
        {
            Logger.LogDebug("Toggling location source connection");

            // This source is handed to the progress message only when connecting, so the user can
            // cancel a connection attempt but not a disconnect.
            using var connectCancellationTokenSource = new CancellationTokenSource();
            // Once cancelled, a Cancelling progress message stays up until the toggle finishes or
            // 30 seconds pass, whichever comes first.
            await using var registration = connectCancellationTokenSource.Token.Register(() =>
                Task.Run(async () =>
                {
                    await using var _ = await ProgressMessage.ShowAsync(StringResources.Gnss_Cancelling);
                    await AsyncSpinWait.SpinUntil(() => !IsToggling, TimeSpan.FromSeconds(30));
                }).SafeFireAndForget());

            await using var progress = await ProgressMessage.ShowAsync(
                GeoLocationManager.IsListening ? StringResources.Disconnecting : StringResources.Connecting,
                cancellationTokenSource: GeoLocationManager.IsListening ? null : connectCancellationTokenSource).ConfigureAwait(false);

            try
            {
                try
                {
                    IsToggling = true;

                    var cancellationToken = connectCancellationTokenSource.Token;

                    // A selection that differs from the current provider is made current first. A
                    // listening provider is stopped beforehand, because the manager switches
                    // sources only while the current one is inactive.
                    if (SelectedProvider is not null && GeoLocationManager.CurrentProvider != SelectedProvider.Locator)
                    {
                        Logger.LogInformation($"The current provider {GeoLocationManager.ProviderName} does not match the selected provider {SelectedProvider.Text}");

                        // You cannot change from one provider to another unless the current provider is inactive.
                        if (GeoLocationManager.CurrentProvider?.IsListening == true)
                        {
                            Logger.LogWarning($"Disabling {GeoLocationManager.CurrentProvider.ProviderName} to change to {SelectedProvider.Locator.ProviderName}");
                            await GeoLocationManager.CurrentProvider.StopListeningAsync();
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        Logger.LogWarning($"Updating to the selected provider {SelectedProvider}");
                        await GeoLocationManager.EnableProvider(SelectedProvider.Locator).ConfigureAwait(false);
                    }

                    // The same command disconnects when listening and connects otherwise. After a
                    // switch above, listening is false, so the new source is connected.
                    if (GeoLocationManager.IsListening)
                    {
                        progress.Status = string.Format(StringResources.GnssConfig_DisconnectingFormat, GeoLocationManager.ProviderName);
                        Logger.LogInformation("Disconnecting from {locationProvider}", GeoLocationManager.ProviderName);
                        await GeoLocationManager.StopListeningAsync().ConfigureAwait(false);

                        // Marks the stop as a user action on the manager, and clears the last fix
                        // so no stale position stays on screen.
                        GeoLocationManager.IsUserDisconnect = true;
                        CurrentPosition = null;
                    }
                    // Otherwise, connect
                    else
                    {
                        // If detection is still in progress when connecting to a provider,
                        // cancel it in the background.
                        await CancelDetection();

                        progress.Status = string.Format(StringResources.GnssConfig_ConnectingFormat, GeoLocationManager.ProviderName);
                        Logger.LogInformation(progress.Status);

                        CurrentPosition = null;

                        try
                        {
                            // Only a successful start saves the provider for the next
                            // auto-detection. A false result shows a warning and returns, and the
                            // finally block below still refreshes the state.
                            if (await GeoLocationManager.StartListeningAsync(TimeSpan.FromSeconds(1), 0.0, cancellationToken).ConfigureAwait(false))
                            {
                                await RememberGeoLocator(GeoLocationManager.CurrentProvider!);
                            }
                            else
                            {
                                await ToastNotification.ShowWarning(string.Format(StringResources.GnssConfig_ConnectionFailedFormat, GeoLocationManager.CurrentProvider?.ProviderName));
                                return;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancelled start is stopped explicitly, so the provider is not left
                            // half-open.
                            await GeoLocationManager.StopListeningAsync();
                        }
                        catch (GeoLocationsUnavailableException)
                        {
                            await ToastNotification.ShowError(
                                string.Format(StringResources.GnssConfig_NoLocationDataFormat,
                                    GeoLocationManager.CurrentProvider?.ProviderName));
                        }
                    }
                }
                catch (OperationCanceledException ex)
                {
                    Logger.LogDebug(ex, "Geolocator connection canceled");
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.LogWarning(ex, "Location access has not been granted");
                    await ToastNotification.ShowWarning(string.Format(StringResources.Gnss_PermissionDeniedFormat, _app.Title, GeoLocationManager.ProviderName), null,
                        new NotificationAction(ConnectHelpCommand, StringResources.Help, true));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to enable GNSS device");

                    // Prefers the inner exception's message. Any text mentioning a socket is
                    // replaced by the Bluetooth connection-failed message.
                    var msg = ex.InnerException?.Message ?? ex.Message;
                    if (msg.ContainsIgnoreCase("socket"))
                    {
                        msg = StringResources.Gnss_BluetoothConnectionFailed;
                    }

                    await UserNotification.ShowError(msg, StringResources.Gnss_FailedToEnableDevice);
                }
            }
            finally
            {
                // After a cancel, listening is stopped once more and any error from it is ignored.
                // The state is then refreshed, and IsToggling is cleared last, which ends the
                // cancelling spinner's wait.
                if (connectCancellationTokenSource.IsCancellationRequested)
                {
                    try
                    {
                        await GeoLocationManager.StopListeningAsync();
                    }
                    catch { /* nop */ }
                }

                InvalidateState();
                UpdateNtripProfile();
                IsToggling = false;
                Logger.LogDebug("Finished disconnected");
            }
        }

        // --------- commands ---------

        public ICommand ConnectHelpCommand => _connectHelpCommand ??= new AsyncRelayCommand(ShowConnectionHelp);
        /// <summary>
        /// Backing store for ConnectHelpCommand, created on first use. The permission-denied toast
        /// in Toggle offers this command as its help action.
        /// </summary>
        private AsyncRelayCommand? _connectHelpCommand;

        private async Task ShowConnectionHelp()
        {
            // Windows, iOS and Android each get their own privacy steps. Other platforms get only
            // the general external-device help appended below.
            var sb = new StringBuilder();

            // The current platform's instructions
            if (_app.Platform == global::Mvvm.Core.ApplicationPlatform.Windows)
            {
                sb.AppendLine(
                    $"To allow {_app.Title} access to your location on Windows, go to Settings > Privacy & Security > Location Privacy Settings. Turn on location services and enable 'let desktop apps access your location'.");
            }
            else if (_app.Platform == global::Mvvm.Core.ApplicationPlatform.Ios)
            {
                sb.AppendLine(
                    $"To allow {_app.Title} access to your location on iOS, go to Settings > Privacy & Security > Location Privacy Settings. Turn on location services and ensure {_app.Title} has been granted access.");
            }
            else if (_app.Platform == global::Mvvm.Core.ApplicationPlatform.Android)
            {
                sb.AppendLine(
                    $"To allow {_app.Title} access to your location on Android, go to Settings > Location. Turn on location services and under App permissions ensure {_app.Title} has been granted access.");
            }

            // Universal message
            sb.AppendLine();
            sb.Append(
                StringResources.Gnss_ExternalDeviceHelp);

            await UserNotification.ShowSuccess(message: sb.ToString(), caption: StringResources.Gnss_ConnectionHelp);
        }

        public bool RtkConnected
        {
            get
            {
                // Counts as connected when the subscription session is joined or applying
                // corrections, or when the NTRIP profile is connected. A session that is still
                // connecting does not count.
                if (_rtkApiClient.ActiveSession?.State is NtripState.CorrectionsApplied or NtripState.Joined)
                {
                    return true;
                }
                return NtripProfile?.IsConnected ?? false;
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Any change to these three properties recomputes the other derived flags, because
            // CanChangeRtkProvider reads IsConnected and RtkConnected.
            if (e.PropertyName is nameof(IsConnected) or nameof(RtkConnected) or nameof(SupportsRtk))
            {
                InvalidateState();
            }
        }

        private async Task StartRtkCorrectionStream(RTKServiceCredentials credentials)
        {
            // Corrections need a GNSS receiver with an NTRIP controller; otherwise only an error
            // is shown and no stream is started.
            if (GeoLocationManager.CurrentProvider is not IGnssReceiverGeoLocator { } receiverProvider ||
                receiverProvider.Receiver?.NtripController is null)
            {
                await ToastNotification.ShowError(StringResources.GnssConfig_DeviceDoesNotSupportRtk);
                return;
            }

            await _rtkApiClient.StartCorrectionStream(credentials, receiverProvider.Receiver);

            // Looks up the RTK license in either valid or expired status, so the expiry warning
            // also covers a subscription that is already marked expired.
            var activeUser = _accountManager?.ActiveAccount;
            var productLicense = activeUser?.LicenseAssignments.FirstOrDefault(la =>
                la.TargetProduct == TargetProduct.Rtk &&
                (la.Status is LicenseAssignmentStatus.Valid or LicenseAssignmentStatus.Expired));

            if (productLicense?.SubscriptionIsExpiring == true)
            {
                var message = string.Format(StringResources.GnssConfig_RtkSubscriptionExpiring, productLicense.ExpirationDate.ToShortDateString());
                if (_rtkExpirationBannerShown)
                {
                    await ToastNotification.ShowWarning(message);
                }
                else
                {
                    _rtkExpirationBannerShown = true;
                    await BannerNotification.Show(message, NotificationSeverity.Warning, NotificationAction.NoOp(StringResources.GnssConfig_Dismiss));
                }
            }
        }

        /// <summary>
        /// Stops a running subscription correction session; otherwise starts one for the active
        /// account's RTK licence: the licence is acquired and activated, its token exchanged for the
        /// service's caster credentials, and the stream started on the connected receiver.
        /// </summary>
        private async Task ToggleJuniperRtkStreaming()
        {
            // A session that is still connecting also counts as running, so tapping again stops a
            // pending connection instead of starting a second one.
            if (_rtkApiClient.ActiveSession?.State is NtripState.CorrectionsApplied or NtripState.Joined or NtripState.Connecting)
            {
                Logger.LogInformation("Stopping the RTK subscription correction stream");
                await _rtkApiClient.StopCorrectionStream();
                return;
            }

            // Blocks a second start while the license and credential exchange is still in
            // progress.
            if (StartingRtkStreaming)
            {
                await ToastNotification.ShowWarning(StringResources.GnssConfig_AlreadyConnectingRtk);
                return;
            }

            // A missing account is treated as having no RTK licenses, and only a valid license can
            // start a stream. The warning separates expired licenses from none at all. For
            // example, one expired license shows the expired-subscription message.
            var rtkLicenses = _accountManager.ActiveAccount?.LicenseAssignments
                .Where(la => la.TargetProduct == TargetProduct.Rtk).ToList() ?? [];
            var license = rtkLicenses.FirstOrDefault(la => la.Status == LicenseAssignmentStatus.Valid);
            if (license is null)
            {
                await ToastNotification.ShowWarning(rtkLicenses.Count > 0
                    ? StringResources.GnssConfig_RtkSubscriptionExpired
                    : StringResources.GnssConfig_RtkLicenseRequired);
                return;
            }

            // While set, CanChangeRtkProvider is false. The finally block clears it and refreshes
            // the state on every exit path, including the early returns.
            StartingRtkStreaming = true;
            try
            {
                await using var progress = await ProgressMessage.ShowAsync(StringResources.GnssConfig_StartingJuniperRtk);

                // A null token ends the attempt with a warning; the acquisition handler above
                // reports its own failure as well.
                var token = await _accountManager.LicenseAssignmentManagers[TargetProduct.Rtk].AcquireAndActivateLicense(license);
                if (token is null)
                {
                    await ToastNotification.ShowWarning(StringResources.GnssConfig_UnableToAcquireRtkLicense);
                    return;
                }

                var credentials = await _rtkApiClient.GetCredentials(token);
                if (credentials is null)
                {
                    await ToastNotification.ShowError(StringResources.GnssConfig_UnableToGetRtkCredentials);
                    return;
                }

                await StartRtkCorrectionStream(credentials);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to start the RTK subscription correction stream");
                await ToastNotification.ShowError(StringResources.GnssConfig_RtkServiceUnavailable);
            }
            finally
            {
                StartingRtkStreaming = false;
                InvalidateState();
            }
        }

        private async Task ToggleNtripStreaming()
        {
            // With a profile configured, its own toggle command connects or disconnects it, with
            // the starting flag set meanwhile. Without a profile, this screen is hidden and the
            // profile manager is opened.
            if (NtripProfile is not null)
            {
                Logger.LogInformation("Toggling NTRIP {0}", NtripProfile.Profile.ProfileName);

                StartingRtkStreaming = true;

                try
                {
                    await NtripProfile.ToggleCommand.ExecuteAsync();
                }
                finally
                {
                    StartingRtkStreaming = false;
                }
            }
            else
            {
                Logger.LogInformation("No NTRIP profile configured, navigating to settings");

                await Message.TryHide();

                var additionalSettingsMsg = new ManageNtripProfilesScreenMessage();

                await additionalSettingsMsg.Show();
            }
        }

        private void UpdateNtripProfile(bool setRtkProvider = true)
        {
            // Drops the connection view model. If an NTRIP profile was selected, the selection
            // falls back to the subscription option, because the profile it pointed at is gone.
            void RemoveProfile()
            {
                NtripProfile?.Dispose();
                NtripProfile = null;

                if (SelectedRtkProvider is NtripProviderOption)
                {
                    SelectedRtkProvider = _juniperRtkProvider;
                }
            }

            try
            {
                // Applies only when the current source is a GNSS receiver; otherwise the existing
                // profile is left as is.
                if (GeoLocationManager.CurrentProvider is not IGnssReceiverGeoLocator { } geoLocator ||
                    geoLocator.Receiver is not { } gnssReceiver)
                {
                    // No action necessary if we're not hooked up to a GNSS receiver
                    return;
                }

                NtripProfile profile;
                NtripStartConfig config;

                // A selected profile is refreshed from settings by id, so edits saved elsewhere
                // are used. Otherwise the list is rebuilt and the last selected profile is used,
                // and with none the profile is removed.
                if (SelectedRtkProvider is NtripProviderOption ntripProvider)
                {
                    // Get the latest profile from settings, if it exists; 
                    // otherwise, use the profile from ntripProvider.
                    var ntripSettings = NtripSettingsExtensions.DeserializeNtripSettings(_appSettings);
                    profile = ntripSettings.Profiles.FirstOrDefault(x => x.Id == ntripProvider.Profile.Id) ?? ntripProvider.Profile;
                }
                else
                {
                    var ntripSettings = NtripSettingsExtensions.DeserializeNtripSettings(_appSettings);
                    var lastSelectedProfile = ntripSettings.Profiles.FirstOrDefault(x => x.Id == ntripSettings.LastSelectedProfileId);

                    // Passing setRtkProvider through lets a refresh caused by the user's own
                    // selection skip auto-selecting another profile.
                    UpdateAvailableRtkProviders(ntripSettings, setRtkProvider);

                    if (lastSelectedProfile == null)
                    {
                        // Nothing to update if there's no profile
                        RemoveProfile();
                        return;
                    }
                    profile = lastSelectedProfile;
                }

                Logger.LogDebug("Updating NTRIP profile to {0}", profile.ProfileName);

                // If the receiver returns no NtripStartConfig at its key, the method logs and exits
                // without touching NtripProfile, so the previous connection view model stays in place.
                if ((gnssReceiver.GetConfiguration(NtripStartConfig.NtripStartConfigKey) as NtripStartConfig) is { } ntripStartConfig)
                {
                    config = ntripStartConfig;
                }
                else
                {
                    Logger.LogWarning("Failed to find NTRIP start configuration");
                    return;
                }

                // If the profile, configuration and receiver are unchanged, there is no need to update
                if (!(NtripProfile?.Profile == profile && Equals(NtripProfile.StartConfig, config) && ReferenceEquals(gnssReceiver, NtripProfile.Receiver)))
                {
                    // A new connection view model is built only when the profile, start
                    // configuration or receiver changed. The NtripProfile setter disposes the one
                    // it replaces.
                    NtripProfile = new NtripProfileConnectionViewModel(profile, config, gnssReceiver, _analytics, Logger);
                }
            }
            finally
            {
                // Whether or not the NtripProfile was changed, the RtkToggleButtonIcon may have
                OnPropertyChanged(nameof(RtkToggleButtonIcon));
            }
        }

        private void UpdateAvailableRtkProviders(NtripSettings? ntripSettings, bool setRtkProvider = true)
        {
            // Rebuilds the list as the subscription option, one option per stored profile, then
            // the add/manage entry.
            var newRtkProviders = new List<RtkProviderOption>() { _juniperRtkProvider };

            NtripProviderOption? newSelectedProvider = null;

            if (ntripSettings is not null)
            {
                foreach (var item in ntripSettings.Profiles)
                {
                    // The selected option is reused for its profile, so the current selection
                    // stays in the new list. Only a newly created option can be auto-selected, and
                    // only when it is the last selected profile and that profile connected
                    // successfully.
                    if (SelectedRtkProvider is NtripProviderOption { } provider && provider.Profile == item)
                    {
                        newRtkProviders.Add(provider);
                    }
                    else
                    {
                        var newProvider = new NtripProviderOption(item);
                        newRtkProviders.Add(newProvider);

                        if (ntripSettings.LastSelectedProfileId == item.Id && ntripSettings.NtripSuccessfullyConnectedWithLastSelectedProfile)
                        {
                            newSelectedProvider = newProvider;
                        }
                    }
                }
            }

            newRtkProviders.Add(_addOrManageRtkProviderOption);
            // The list is replaced and announced only when it differs by the options' Equals,
            // which avoids needless picker refreshes.
            if (!newRtkProviders.SequenceEqual(_rtkProviders!))
            {
                _rtkProviders = newRtkProviders;
                OnPropertyChanged(nameof(AvailableRtkProviders));
            }

            if (newSelectedProvider is not null && setRtkProvider)
            {
                SelectedRtkProvider = newSelectedProvider;
            }
        }

        private RtkProviderOption? _selectedRtkProvider;
        private GeoLocatorOption? _selectedProvider;
        private bool _isToggling;

        private async ValueTask OnNtripProfilesChanged(string arg)
        {
            try
            {
                // Rebuilds the RTK list on the thread pool whenever stored profiles change, with
                // auto-selection allowed. Failures are logged rather than thrown into the settings
                // callback.
                await Task.Run(() => UpdateAvailableRtkProviders(NtripSettingsExtensions.DeserializeNtripSettings(_appSettings)));
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to update available RTK providers");
            }
        }

        private async void WhenIsListeningChanged(object? sender, EventArgs e)
        {
            // Updates the flag, the NTRIP profile and the derived flags first, so the
            // lost-connection check below reads the current state.
            IsConnected = GeoLocationManager.IsListening;
            Logger.LogDebug("Geolocator connection state changed: {0}", GeoLocationManager.IsListening);

            UpdateNtripProfile();
            InvalidateState();

            var selectedProvider = SelectedProvider;
            // Only an unexpected disconnect shows the connection-lost error: one outside a user
            // toggle, with a provider selected. On other platforms the toast is always shown; on
            // Android it is kept so that a later service termination can dismiss it.
            if (!IsToggling && selectedProvider is not null && !GeoLocationManager.IsListening)
            {
                // When the app terminates and is restarted, because Android has destroyed
                // the underlying locator service, we should suppress erroneous connection
                // errors by only showing a notification if the connection was lost before the
                // locator was terminated.
                if (_app.Platform != global::Mvvm.Core.ApplicationPlatform.Android ||
                    !_underlyingLocatorServiceHasBeenDestroyed)
                {
                    var notification = await ToastNotification.ShowError(string.Format(StringResources.Gnss_ConnectionLostFormat,
                        SelectedProvider.DisplayName));

                    if (_app.Platform == global::Mvvm.Core.ApplicationPlatform.Android)
                    {
                        _connectionLostNotification = notification;
                    }
                }
            }

            // If the connection is restored, resume listening for termination events.
            if (GeoLocationManager.IsListening)
            {
                _underlyingLocatorServiceHasBeenDestroyed = false;
            }
        }
    }
}
