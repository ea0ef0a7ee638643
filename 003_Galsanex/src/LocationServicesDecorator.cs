/*
 * Wraps a geolocation manager so that, when the setting to force external location services is on,
 * positions from the "Location Services" provider pass through only if they come from an external
 * GNSS receiver. A watchdog timer runs while that mode is active, listening is on, the platform is
 * not desktop and the current provider is "Location Services". Each forwarded position hides any
 * banner and resets the watchdog. If no position is forwarded before the timeout, a warning banner
 * offers details and a link to the location source settings. All other members pass straight
 * through to the wrapped manager.
 */
using System.Globalization;

using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;

using Microsoft.Extensions.Logging;

using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;

namespace Galsanex;

/// <summary>
/// Implements the Decorator Pattern to wrap a <see cref="IGeolocationManager"/> and provide more specific additional handling
/// </summary>
[Decorator(typeof(IGeolocationManager))]
public sealed class LocationServicesDecorator : IGeolocationManager
{
    /// <summary>
    /// Time without a forwarded position before the warning banner appears.
    /// </summary>
    private static readonly TimeSpan NoExternalPositionTimeout = TimeSpan.FromSeconds(7);

    private readonly IApplication _application;
    private readonly IDisposable _settingsSubscription;
    private readonly ILogger _logger;

    private WatchdogTimer? _watchDog;
    private bool _forceExternalLocations;
    private BannerNotification? _banner;

    /// <summary>
    /// Remembered only so the banner can name the external source type. It is cleared whenever a
    /// position passes through unfiltered.
    /// </summary>
    private GnssPosition? _lastReceivedExternalPosition;
    private IGeolocationManager _decoratee;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocationServicesDecorator"/> class.
    /// This constructor method is utilized by the container and is required for this type to be decorated.
    /// It delegates to the primary constructor, injecting the <see cref="IGeolocationManager"/> instance.
    /// </summary>
    /// <param name="geolocationManager">The decoratee</param>
    public LocationServicesDecorator(IGeolocationManager geolocationManager, IAppSettings appSettings, IApplication application, ILogger logger) : this(geolocationManager)
    {
        if (appSettings is null)
            throw new ArgumentNullException(nameof(appSettings));
        _application = application ?? throw new ArgumentNullException(nameof(application));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Positions are raised to subscribers only through WhenPositionChanged, never by
        // forwarding the decoratee's event directly.
        _decoratee.PositionChanged += WhenPositionChanged;
        _settingsSubscription = appSettings.OnSettingChanged(s => s.ForceExternalLocationServices, OnForceExternalLocationServicesChanged);
    }

    public event EventHandler<GnssPositionReceivedEventArgs>? PositionChanged;

    /// <summary>
    /// Filtering is tied to the watchdog's lifetime, so it ends whenever StopWatchDog runs.
    /// </summary>
    private bool ShouldDiscardInternalPositions => _watchDog != null;

    private void OnForceExternalLocationServicesChanged(bool forceExternalLocations)
    {
        _forceExternalLocations = forceExternalLocations;
        // StartWatchDog rechecks the listening, platform and provider conditions, so turning the
        // setting on does not start the watchdog by itself while they are unmet.
        if (_forceExternalLocations)
        {
            StartWatchDog();
        }
        else
        {
            // Once the setting is off, internal positions pass through again, so a pending warning
            // no longer applies.
            HideBanner();
            StopWatchDog();
        }
    }

    public async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken = default)
    {
        var result = await _decoratee.StartListeningAsync(minimumTime, minimumDistance, cancellationToken).ConfigureAwait(false);
        if (result is false)
            return false;

        // Runs only after the decoratee reports success, because StartWatchDog requires
        // IsListening to be true.
        StartWatchDog();
        return true;
    }

    public async Task<bool> StopListeningAsync()
    {
        var result = await _decoratee.StopListeningAsync().ConfigureAwait(false);
        if (result is false)
            return false;

        // If the decoratee fails to stop, the watchdog keeps running and positions stay filtered.
        StopWatchDog();
        return true;
    }

    private void StartWatchDog()
    {
        // The null check stops a second timer from being created when both the setting change and
        // StartListeningAsync call this method.
        if (_watchDog == null && _forceExternalLocations && IsListening && _application.Platform != ApplicationPlatform.Desktop && CurrentProvider.ProviderName == "Location Services")
        {
            _watchDog = WatchdogTimer.Start(NoExternalPositionTimeout, OnWatchdogTimeoutAsync);
            _logger.LogDebug("Starting LocationServices WatchDog");
        }
    }

    private void StopWatchDog()
    {
        if (_watchDog != null)
        {
            _watchDog.Dispose();
            _watchDog = null;
            _logger.LogDebug("Stopped LocationServices WatchDog");
        }
    }

    /// <summary>
    /// With no external position seen yet, the caption falls back to a generic external GPS name.
    /// Otherwise it uses the source type of the last one.
    /// </summary>
    private Task OnWatchdogTimeoutAsync()
    {
        var externalPositionSource = _lastReceivedExternalPosition?.PositionSourceType.ToString()
            ?? StringResources.EnforceExternalLocations_GenericExternalGpsName;
        return ShowBannerAsync(string.Format(CultureInfo.CurrentCulture, StringResources.EnforceExternalLocationsCaption, externalPositionSource));
    }

    private void UpdatePosition(GnssPositionReceivedEventArgs e)
    {
        HideBanner();
        // Resetting on each forwarded position means the timeout only fires after 7 seconds with
        // no accepted position.
        _watchDog?.Reset();
        PositionChanged?.Invoke(this, e);
    }

    private void WhenPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
    {
        // Only positions from the "Location Services" provider are filtered. Positions from any
        // other provider, and events with a null position, are forwarded.
        if (ShouldDiscardInternalPositions
            && e.Position != null
            && e.Position.PositionProviderName == "Location Services")
        {
            HandleForceExternalLocationsPosition(e);
        }
        else
        {
            _lastReceivedExternalPosition = null;
            UpdatePosition(e);
        }
    }

    private void HandleForceExternalLocationsPosition(GnssPositionReceivedEventArgs e)
    {
        var positionSourceType = e.Position!.PositionSourceType;
        var isExternalLocation = positionSourceType is PositionSourceType.ExternalGnssReceiver;
        // Internal positions are dropped and the watchdog is not reset, so they count toward the
        // timeout.
        if (isExternalLocation)
        {
            _lastReceivedExternalPosition = e.Position;
            UpdatePosition(e);
        }
        else if (_watchDog is null)
        {
            _logger.LogWarning("Discarding internal positions without notification");
        }
    }

    private async Task ShowBannerAsync(string caption)
    {
        // The ??= keeps an existing banner instead of stacking a second one on repeated timeouts.
        _banner ??= await BannerNotification.ShowWarning(
            caption,
            NotificationAction.ForAction(
                () => UserNotification.ShowWarning(
                    StringResources.EnforceExternalLocationsDetails,
                    caption,
                    NotificationAction.NoOp(StringResources.OK),
                    NotificationAction.ForAction(NavigateToLocationSourceSettingsAsync, StringResources.Settings, true)),
                StringResources.Details,
                false),
            action2: NotificationAction.NoOp(StringResources.Ignore)).ConfigureAwait(false);
    }

    private Task NavigateToLocationSourceSettingsAsync() => new LocationSourceSettingsMessage().Show();

    private void HideBanner()
    {
        _banner?.Dismiss();
        // Clearing the reference lets the next timeout show a fresh banner.
        _banner = null;
    }

    public void Dispose()
    {
        HideBanner();
        // Unsubscribing keeps the decoratee, which may outlive this wrapper, from calling back
        // into it after disposal.
        _decoratee.PositionChanged -= WhenPositionChanged;
        _settingsSubscription.Dispose();
        _watchDog?.Dispose();
    }

    /// <summary>
    /// Used only through constructor chaining so that _decoratee is set before the public
    /// constructor subscribes to its event.
    /// </summary>
    private LocationServicesDecorator(IGeolocationManager decoratee) => SetDecoratee(decoratee);

    private void SetDecoratee(IGeolocationManager decoratee) => _decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));

    #region Decoratee Delegation
    /// <summary>
    /// Pure pass-throughs with no filtering or watchdog handling.
    /// </summary>
    public Task<IReadOnlyList<IGeoLocator>?> DetectAvailableProviders(CancellationToken cancellationToken)
    {
        return _decoratee.DetectAvailableProviders(cancellationToken);
    }

    public Task EnableProvider(IGeoLocator locator)
    {
        return _decoratee.EnableProvider(locator);
    }

    public IGeoLocator? CurrentProvider => _decoratee.CurrentProvider;

    public bool IsUserDisconnect
    {
        get => _decoratee.IsUserDisconnect;
        set => _decoratee.IsUserDisconnect = value;
    }

    public IReadOnlyList<IGeoLocator> LastDetectedProviders => _decoratee.LastDetectedProviders;

    /// <summary>
    /// Handlers are attached directly to the decoratee's events. This differs from PositionChanged,
    /// which is raised by this class after filtering.
    /// </summary>
    public event EventHandler? CurrentProviderChanged
    {
        add => _decoratee.CurrentProviderChanged += value;
        remove => _decoratee.CurrentProviderChanged -= value;
    }

    public event EventHandler<ProviderEventArgs>? ProviderDetected
    {
        add => _decoratee.ProviderDetected += value;
        remove => _decoratee.ProviderDetected -= value;
    }

    public event EventHandler<ProviderEventArgs>? ProviderRemoved
    {
        add => _decoratee.ProviderRemoved += value;
        remove => _decoratee.ProviderRemoved -= value;
    }

    public event EventHandler<ProviderEventArgs>? ProviderUpdated
    {
        add => _decoratee.ProviderUpdated += value;
        remove => _decoratee.ProviderUpdated -= value;
    }
    #endregion

    #region IGeoLocator Delegation
    public Task<GnssPosition?> GetLastKnownLocationAsync() => _decoratee.GetLastKnownLocationAsync();

    public Task<GnssPosition?> GetPositionAsync(TimeSpan? timeout, CancellationToken? cancellationToken) => _decoratee.GetPositionAsync(timeout, cancellationToken);

    /// <summary>
    /// StartWatchDog reads this value, so the watchdog depends on the decoratee's own listening
    /// state.
    /// </summary>
    public bool IsListening => _decoratee.IsListening;

    public GnssPosition? LastReceivedPosition => _decoratee.LastReceivedPosition;

    public string ProviderName => _decoratee.ProviderName;

    public event EventHandler? IsListeningChanged
    {
        add => _decoratee.IsListeningChanged += value;
        remove => _decoratee.IsListeningChanged -= value;
    }

    public Task<IGeoLocationSession> StartCaptureSession() => _decoratee.StartCaptureSession();

    public Task<IGeoLocationSession> StartNavigationSession() => _decoratee.StartNavigationSession();
    #endregion
}
