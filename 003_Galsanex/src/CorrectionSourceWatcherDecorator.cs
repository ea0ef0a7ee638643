#nullable enable

using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Positioning;
using Mvvm.Core.Notification;
using Galsanex.Properties;
using Galsanex.Messaging;
using Galsanex.ViewModel;
using Galsanex.Model;
using Galsanex.Data;
using AsyncAwaitBestPractices;
using Mvvm.Core.ViewModel;

namespace Galsanex;

/// <summary>
/// Shows a persistent warning banner with a shortcut to the GNSS settings while a correction warning
/// message is reported, and hides it once the message clears or the configuration is not correctable.
/// </summary>
[Decorator(typeof(IGeolocationManager))]
public sealed class CorrectionSourceWatcherDecorator
    : IGeolocationManager, IGeoLocationSessionProvider, IDisposable
{
    #region Fields

    private readonly LocationSourceHudViewModel? _locationSourceHudViewModel;

    /// <summary>
    /// The persistent banner, or <see langword="null"/> while no correction warning is displayed.
    /// </summary>
    private BannerNotification? _banner;

    private IGeolocationManager _decoratee;

    #endregion

    #region Constructors

    /// <summary>
    /// Watches the decorated manager through its own location-source HUD view model: the warning
    /// text drives the banner, and a configuration that turns non-correctable hides it.
    /// </summary>
    public CorrectionSourceWatcherDecorator(IGeolocationManager decoratee, IAppSettings appSettings,
        IGeometryMeasurements geometryMeasurements, IApplication application, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        : this(decoratee)
    {
        _locationSourceHudViewModel = new LocationSourceHudViewModel(decoratee, appSettings, geometryMeasurements, application, loggerFactory);
        _locationSourceHudViewModel.CorrectionWarningTextObservable
            .Subscribe(message => OnCorrectionAvailableChanged(message).SafeFireAndForget())
            .DisposeWith(_locationSourceHudViewModel);
        _locationSourceHudViewModel.IsCorrectableObservable.Subscribe(OnIsCorrectableChanged).DisposeWith(_locationSourceHudViewModel);
    }

    private CorrectionSourceWatcherDecorator(IGeolocationManager decoratee)
    {
        SetDecoratee(decoratee);
    }

    #endregion

    #region IDisposable Members

    /// <inheritdoc/>
    public void Dispose()
    {
        // Dismissing the banner here keeps a warning from outliving the decorator.
        _locationSourceHudViewModel?.Dispose();
        HideBanner();
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Hides the banner when there is no warning message and shows it with the message otherwise.
    /// </summary>
    private async Task OnCorrectionAvailableChanged(
        string? message)
    {
        // Null and empty both mean no warning is pending.
        if (string.IsNullOrEmpty(message))
        {
            HideBanner();
        }
        else
        {
            // Identical text, ignoring case, keeps the banner already shown; other text replaces
            // it.
            await ShowBanner(message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Hides the banner as soon as the configuration turns out to be non-correctable.
    /// </summary>
    private void OnIsCorrectableChanged(bool isCorrectable)
    {
        // A correctable configuration does not bring the banner back; only a new message does.
        if (!isCorrectable)
        {
            HideBanner();
        }
    }

    #endregion

    #region Private Methods

    private void SetDecoratee(IGeolocationManager decoratee)
    {
        _decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));
    }

    private static async Task ShowSettings()
    {
        var gnssSettingsMessage = new GnssConfigurationMessage();
        await gnssSettingsMessage.Show();
    }

    private void HideBanner()
    {
        // Does nothing when no banner is shown; clearing the field makes the next ShowBanner
        // create a new one.
        _banner?.Dismiss();
        _banner = null;
    }

    /// <summary>
    /// Shows the correction warning, replacing a banner that is already displayed with a different text.
    /// </summary>
    private async Task ShowBanner(string message)
    {
        // Keep the current banner in a local, because _banner is overwritten after the await and
        // the old one still has to be dismissed.
        var banner = _banner;
        if (banner is null)
        {
            // The Settings action opens the GNSS configuration; Dismiss only closes the banner.
            var actions = NotificationAction.ForAction(ShowSettings, StringResources.Settings, true);
            _banner = await BannerNotification.ShowWarning(message, actions, NotificationAction.NoOp(StringResources.Dismiss));
            return;
        }

        // A pending warning with the same text is already shown: leave it in place untouched.
        if (string.Equals(banner.Message, message, StringComparison.OrdinalIgnoreCase))
            return;

        // Show the new banner before dismissing the old one so the warning never disappears in
        // between.
        _banner = await BannerNotification.ShowWarning(message, NotificationAction.ForAction(ShowSettings, StringResources.Settings, true), NotificationAction.NoOp(StringResources.Dismiss));
        banner.Dismiss();
    }

    #endregion

    #region IGeolocationManager Members

    /// <inheritdoc/>
    public Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken)
    {
        return _decoratee.DetectAvailableProviders(cancellationToken);
    }

    /// <inheritdoc/>
    public Task EnableProvider(IGeoLocator locator)
    {
        return _decoratee.EnableProvider(locator);
    }

    /// <inheritdoc/>
    public IGeoLocator? CurrentProvider => _decoratee.CurrentProvider;

    /// <inheritdoc/>
    public bool IsUserDisconnect { get => _decoratee.IsUserDisconnect; set => _decoratee.IsUserDisconnect = value; }

    /// <inheritdoc/>
    public IReadOnlyList<IGeoLocator> LastDetectedProviders => _decoratee.LastDetectedProviders;

    /// <inheritdoc/>
    public event EventHandler? CurrentProviderChanged
    {
        add => _decoratee.CurrentProviderChanged += value;
        remove => _decoratee.CurrentProviderChanged -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs>? ProviderDetected
    {
        add => _decoratee.ProviderDetected += value;
        remove => _decoratee.ProviderDetected -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs>? ProviderRemoved
    {
        add => _decoratee.ProviderRemoved += value;
        remove => _decoratee.ProviderRemoved -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs>? ProviderUpdated
    {
        add => _decoratee.ProviderUpdated += value;
        remove => _decoratee.ProviderUpdated -= value;
    }

    #endregion

    #region IGeoLocator Members

    /// <inheritdoc/>
    public Task<GnssPosition?> GetLastKnownLocationAsync() =>
        _decoratee.GetLastKnownLocationAsync();

    /// <inheritdoc/>
    public Task<GnssPosition?> GetPositionAsync(TimeSpan? timeout, CancellationToken? cancellationToken) =>
        _decoratee.GetPositionAsync(timeout, cancellationToken);

    /// <inheritdoc/>
    public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken) =>
        _decoratee.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);

    /// <inheritdoc/>
    public Task<bool> StopListeningAsync() =>
        _decoratee.StopListeningAsync();

    /// <inheritdoc/>
    public bool IsListening => _decoratee.IsListening;

    /// <inheritdoc/>
    public GnssPosition? LastReceivedPosition => _decoratee.LastReceivedPosition;

    /// <inheritdoc/>
    public string? ProviderName => _decoratee.ProviderName;

    /// <inheritdoc/>
    public event EventHandler? IsListeningChanged
    {
        add => _decoratee.IsListeningChanged += value;
        remove => _decoratee.IsListeningChanged -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<GnssPositionReceivedEventArgs>? PositionChanged
    {
        add => _decoratee.PositionChanged += value;
        remove => _decoratee.PositionChanged -= value;
    }

    #endregion

    #region IGeoLocationSessionProvider Members

    /// <inheritdoc/>
    public Task<IGeoLocationSession?> StartCaptureSession() => _decoratee.StartCaptureSession();

    /// <inheritdoc/>
    public Task<IGeoLocationSession?> StartNavigationSession() => _decoratee.StartNavigationSession();

    #endregion
}
