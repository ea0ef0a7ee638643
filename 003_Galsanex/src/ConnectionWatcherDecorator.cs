/*
 * Wraps another geolocation manager, passing every member straight through while watching the
 * active provider for lost connections, lost GNSS fixes and unexpected NTRIP disconnects, and
 * showing an error banner for each. StartListeningAsync subscribes handlers to the provider's
 * events and bundles their removal into one disposable, which DetachFromProvider releases on stop,
 * provider change or disposal. At most one banner is held in _banner, and ShowBannerWithDismiss
 * and HideBanner guard it with a one-slot semaphore. A connection-lost banner can offer Reconnect,
 * which restarts listening on the wrapped manager with the parameters saved by the last start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel;

namespace Galsanex;

/// <summary>
/// <see cref="IGeolocationManager"/> decorator that monitors the current <see cref="IGeoLocator"/>
/// for connection and fix loss, notifies the user with banners and offers to reconnect.
/// </summary>
[Decorator(typeof(IGeolocationManager))]
public sealed class ConnectionWatcherDecorator : IGeolocationManager, IDisposable
{
    private readonly ILogger _logger;
    private readonly IViewNavigation _viewNavigation;
    private readonly IApplication _application;
    private BannerNotification? _banner;
    private IDisposable? _disposables;
    /// <summary>
    /// Saved by StartListeningAsync before it calls the wrapped manager, so that Reconnect can
    /// restart with the same minimum time and distance.
    /// </summary>
    private (TimeSpan MinimumTime, double MinimumDistance) _lastStartParameters;

    /// <summary>
    /// Guards access to the <see cref="_banner"/> field since it is read and written from the UI thread and asynchronously.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Set when the provider reports that its locator service was terminated and cleared after a
    /// successful start; while set, WhenIsListeningChanged shows no connection-lost banner.
    /// </summary>
    private bool _underlyingLocatorServiceHasBeenDestroyed;
    /// <summary>
    /// Marks that the current banner was raised for a lost fix, so that a valid position hides only
    /// that banner and leaves connection and NTRIP banners alone.
    /// </summary>
    private bool _fixLost;
    /// <summary>
    /// Starts at the enum's default value and is compared with each new position, so the fix-lost
    /// banner appears only on a change of quality and not on every invalid position.
    /// </summary>
    private FixQuality _lastFixQuality;
    private IGeolocationManager _decoratee = null!;

    /// <summary>
    /// Gets or sets whether a disconnect is an explicitly requested disconnect initiated by the user.
    /// </summary>
    /// <value>The value is <see langword="true" /> if a disconnect is an explicitly requested disconnect initiated by the user; otherwise, <see langword="false" />.</value>
    /// <remarks>This property should always be reset after each expected disconnect.</remarks>
    public bool IsUserDisconnect
    {
        get
        {
            return this._decoratee.IsUserDisconnect;
        }
        set
        {
            this._decoratee.IsUserDisconnect = value;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionWatcherDecorator" /> class.
    /// </summary>
    /// <param name="geolocationManager">The instance being decorated</param>
    /// <param name="viewNavigation">The navigation used to check the current screen.</param>
    /// <param name="application">The application used to determine the platform.</param>
    /// <param name="logger">The logger.</param>
    /// <exception cref="ArgumentNullException"><paramref name="geolocationManager"/> is <see langword="null"/></exception>
    /// <exception cref="ArgumentNullException"><paramref name="viewNavigation"/> is <see langword="null"/></exception>
    /// <exception cref="ArgumentNullException"><paramref name="application"/> is <see langword="null"/></exception>
    /// <exception cref="ArgumentNullException"><paramref name="logger"/> is <see langword="null"/></exception>
    public ConnectionWatcherDecorator(
        IGeolocationManager geolocationManager,
        IViewNavigation viewNavigation,
        IApplication application,
        ILogger logger)
        : this(geolocationManager)
    {
        this._viewNavigation = viewNavigation ?? throw new ArgumentNullException(nameof(viewNavigation));
        this._application = application ?? throw new ArgumentNullException(nameof(application));
        this._logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Both event accessors forward to the wrapped manager, so this handler is attached to the
        // wrapped manager's event; the chained constructor must set _decoratee first, or this line
        // would dereference null.
        this.CurrentProviderChanged += WhenCurrentProviderChanges;
    }

    private ConnectionWatcherDecorator(IGeolocationManager decoratee)
    {
        SetDecoratee(decoratee);
    }

    /// <inheritdoc/>
    public IGeoLocator? CurrentProvider => this._decoratee.CurrentProvider;

    /// <inheritdoc/>
    public IReadOnlyList<IGeoLocator> LastDetectedProviders => this._decoratee.LastDetectedProviders;

    /// <inheritdoc/>
    public bool IsListening => this._decoratee.IsListening;

    /// <inheritdoc/>
    public GnssPosition? LastReceivedPosition => this._decoratee.LastReceivedPosition;

    /// <inheritdoc/>
    public string ProviderName => this._decoratee.ProviderName;

    /// <inheritdoc/>
    public event EventHandler CurrentProviderChanged
    {
        add => this._decoratee.CurrentProviderChanged += value;
        remove => this._decoratee.CurrentProviderChanged -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs> ProviderDetected
    {
        add => this._decoratee.ProviderDetected += value;
        remove => this._decoratee.ProviderDetected -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs> ProviderRemoved
    {
        add => this._decoratee.ProviderRemoved += value;
        remove => this._decoratee.ProviderRemoved -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs> ProviderUpdated
    {
        add => this._decoratee.ProviderUpdated += value;
        remove => this._decoratee.ProviderUpdated -= value;
    }

    /// <inheritdoc/>
    public event EventHandler IsListeningChanged
    {
        add => this._decoratee.IsListeningChanged += value;
        remove => this._decoratee.IsListeningChanged -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<GnssPositionReceivedEventArgs> PositionChanged
    {
        add => this._decoratee.PositionChanged += value;
        remove => this._decoratee.PositionChanged -= value;
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken)
    {
        return this._decoratee.DetectAvailableProviders(cancellationToken);
    }

    /// <inheritdoc/>
    public Task EnableProvider(IGeoLocator locator)
    {
        return this._decoratee.EnableProvider(locator);
    }

    /// <inheritdoc/>
    public Task<GnssPosition> GetLastKnownLocationAsync()
    {
        return this._decoratee.GetLastKnownLocationAsync();
    }

    /// <inheritdoc/>
    public Task<GnssPosition> GetPositionAsync(TimeSpan? timeout, CancellationToken? cancellationToken)
    {
        return this._decoratee.GetPositionAsync(timeout, cancellationToken);
    }

    /// <inheritdoc/>
    public Task<IGeoLocationSession> StartCaptureSession()
    {
        return this._decoratee.StartCaptureSession();
    }

    /// <inheritdoc/>
    public Task<IGeoLocationSession> StartNavigationSession()
    {
        return this._decoratee.StartNavigationSession();
    }

    /// <summary>
    /// Disposes resources used by this instance.
    /// </summary>
    public void Dispose()
    {
        DetachFromProvider();
        // If the semaphore is already disposed when HideBanner reaches WaitAsync, HideBanner
        // catches the ObjectDisposedException and dismisses the banner without the lock.
        HideBanner().SafeFireAndForget(this._logger);
        this._lock.Dispose();
    }

    /// <inheritdoc/>
    public async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken = default)
    {
        // Removes the handlers from any earlier start, so that calling start twice doesn't attach
        // each handler twice.
        DetachFromProvider();

        this._lastStartParameters = (minimumTime, minimumDistance);

        var result = await this._decoratee.StartListeningAsync(minimumTime, minimumDistance, cancellationToken).ConfigureAwait(false);
        // On failure no handlers are attached, and the earlier ones have already been removed.
        if (result == false)
        {
            return false;
        }

        this._underlyingLocatorServiceHasBeenDestroyed = false;

        // Cancellation is checked only after the wrapped manager has started, and it throws before
        // any handler is attached.
        cancellationToken?.ThrowIfCancellationRequested();

        await HideBanner(); // Ensure it is hidden from connection loss

        var compositeDisposable = new CompositeDisposable();

        // Only providers that implement the lifecycle observer interface can report that their
        // service was terminated; other providers skip this subscription.
        var geoLocatorLifecycleObserver = this.CurrentProvider as IGeoLocatorLifecycleObserver;
        if (geoLocatorLifecycleObserver != null)
        {
            geoLocatorLifecycleObserver.LocatorServiceTerminated += WhenUnderlyingLocatorServiceDestroyed;
        }

        this.IsListeningChanged += WhenIsListeningChanged;
        this._decoratee.PositionChanged += OnPositionChanged;

        // Kept in a local so the cleanup below unsubscribes from this same controller even if the
        // provider or receiver changes later.
        NtripController? ntripController = null;
        // NTRIP disconnects are watched only for GNSS receiver providers whose receiver has an
        // NTRIP controller.
        if (this.CurrentProvider is IGnssReceiverGeoLocator gnssReceiverGps && gnssReceiverGps.Receiver?.NtripController != null)
        {
            ntripController = gnssReceiverGps.Receiver.NtripController;
            ntripController.Disconnected += OnNtripDisconnected;
        }

        // The cleanup captures the locals resolved above, so disposing it removes exactly the
        // handlers attached by this start.
        compositeDisposable.Add(Disposable.Create(() =>
        {
            this.IsListeningChanged -= WhenIsListeningChanged;
            this._decoratee.PositionChanged -= OnPositionChanged;

            if (geoLocatorLifecycleObserver != null)
            {
                geoLocatorLifecycleObserver.LocatorServiceTerminated -= WhenUnderlyingLocatorServiceDestroyed;
            }

            if (ntripController != null)
            {
                ntripController.Disconnected -= OnNtripDisconnected;
            }
        }));

        this._disposables = compositeDisposable;

        return true;
    }

    private void OnNtripDisconnected(object? sender, NtripStreamDisconnectedEventArgs e)
    {
        // Disconnects that the stream reports as expected are ignored, and only unexpected ones
        // raise a dismiss-only banner.
        if (e.Unexpected)
        {
            ShowBannerWithDismiss("NTRIP Disconnected").SafeFireAndForget(this._logger);
        }
    }

    /// <summary>
    /// Async void handler, so an exception after an await can't reach the code that raised the
    /// event. With a valid previous quality and a new Invalid fix, the quality has changed and a
    /// banner appears if none is shown. A second Invalid fix is no change and only logs a trace.
    /// </summary>
    private async void OnPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
    {
        var lastFixQuality = this._lastFixQuality;
        // A missing position compares unequal to any stored quality, so it always counts as a
        // change.
        var fixQualityChanged = lastFixQuality != e.Position?.FixQuality;
        // A missing position is stored as Invalid, so the next missing or invalid position counts
        // as unchanged.
        this._lastFixQuality = e.Position?.FixQuality ?? FixQuality.Invalid;

        if (e.Position == null || e.Position.FixQuality == FixQuality.Invalid)
        {
            if (CurrentProvider.IsListening)
            {
                // A banner already on screen, whether it was raised for connection, NTRIP or fix
                // loss, blocks a new fix-lost banner.
                if (this._banner == null && fixQualityChanged)
                {
                    this._logger.LogInformation("GNSS position/fix lost");
                    var message = StringResources.Gnss_FixLost;
                    this._fixLost = true;
                    await ShowBannerWithDismiss(message);
                }
                else
                {
                    this._logger.LogTrace("No GNSS position/fix");
                }
            }
        }
        else if (this._banner != null && this._fixLost)
        { // They moved into a zone where there is signal
            // Runs only when the current banner came from fix loss, so a valid position doesn't
            // hide a connection or NTRIP banner.
            await HideBanner();

            this._fixLost = false;
            this._logger.LogInformation("Fix reacquired");
        }
    }

    private async Task ShowBannerWithDismiss(string message)
    {
        await this._lock.WaitAsync();
        try
        {
            // The null check and the await that shows the banner both happen under the lock, so
            // two callers at once can't create two banners; an existing banner is kept and the new
            // message is dropped.
            _ = this._banner ??= await BannerNotification.ShowError(message, NotificationAction.ForAction(HideBanner, StringResources.Dismiss, true));
        }
        finally
        {
            this._lock.Release();
        }
    }

    /// <summary>
    /// Raised by the provider's lifecycle observer when its service terminates.
    /// </summary>
    private void WhenUnderlyingLocatorServiceDestroyed(object? sender, EventArgs e)
    {
        // Unexpected disconnection
        this._underlyingLocatorServiceHasBeenDestroyed = true;
        // The flag set here makes WhenIsListeningChanged skip the connection-lost banner that the
        // ending service would otherwise trigger.
        HideBanner().SafeFireAndForget(this._logger);
    }

    /// <inheritdoc/>
    public async Task<bool> StopListeningAsync()
    {
        // Handlers are removed before stopping, so the listening change that the stop causes
        // raises no connection-lost banner.
        DetachFromProvider();
        await HideBanner();
        return await this._decoratee.StopListeningAsync().ConfigureAwait(false);
    }

    private static async Task ShowGnssConfiguration()
    {
        var message = new GnssConfigurationMessage();
        await message.Show();
    }

    private void DetachFromProvider()
    {
        this._disposables?.Dispose();
        this._disposables = null;
    }

    private void SetDecoratee(IGeolocationManager decoratee)
    {
        this._decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));
    }

    /// <summary>
    /// Clears _banner under the lock so it can't race a concurrent ShowBannerWithDismiss; it also
    /// serves as the Dismiss action on the banners.
    /// </summary>
    private async Task HideBanner()
    {
        try
        {
            // WaitAsync throws ObjectDisposedException once Dispose has released the semaphore.
            await this._lock.WaitAsync();
        }
        catch (ObjectDisposedException)
        {
            this._logger.LogWarning("Attempted to hide connection lost banner after the ConnectionWatcherDecorator was disposed");
            this._banner?.Dismiss();
            this._banner = null;
            return;
        }

        try
        {
            this._banner?.Dismiss();
            this._banner = null;
        }
        finally
        {
            this._lock.Release();
        }
    }

    /// <summary>
    /// Bound to the Reconnect button on the connection-lost banner.
    /// </summary>
    private async Task Reconnect()
    {
        // Fifteen seconds after creation the token is cancelled, and any exception from the start,
        // including a cancellation, ends up in the catch below.
        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        try
        {
            // The progress message is disposed when the try block ends, before any error dialog is
            // shown.
            await using var progress = await ProgressMessage.ShowAsync(string.Format(CultureInfo.CurrentCulture, StringResources.ConnectingToMessageFormat, this.ProviderName));

            // Try to reconnect
            var started = await this._decoratee.StartListeningAsync(this._lastStartParameters.MinimumTime, this._lastStartParameters.MinimumDistance,
                cancellationTokenSource.Token).ConfigureAwait(false);
            if (!started)
            {
                // A false result is turned into an exception so it takes the same failure path as
                // a timeout or a thrown error.
                throw new InvalidOperationException("Listening could not be started.");
            }
        }
        catch (Exception e)
        {
            this._logger.LogWarning(e, "Reconnect attempt after surprise connection loss failed");
            var description = string.Format(CultureInfo.CurrentCulture, StringResources.ConnectionFailedMessageFormat, this.ProviderName);

            // Failure, so lets show them a dialog to ask what to do.
            await UserNotification.ShowError(description, string.Empty,
                    NotificationAction.ForAction(ShowGnssConfiguration, StringResources.Settings),
                    NotificationAction.NoOp(StringResources.Ignore));
        }
    }

    /// <summary>
    /// The handlers attached by StartListeningAsync belong to the old provider, so they are removed
    /// along with any banner about that provider.
    /// </summary>
    private void WhenCurrentProviderChanges(object? sender, EventArgs eventArgs)
    {
        DetachFromProvider();
        HideBanner().SafeFireAndForget(this._logger);
    }

    private async void WhenIsListeningChanged(object? sender, EventArgs e)
    {
        // Handlers are attached through the forwarding event accessors, so the sender is the
        // object that the wrapped manager passes when it raises the event.
        if (sender is not IGeolocationManager geolocationManager)
        {
            return;
        }

        // Listening has resumed, for example after a reconnect, so the banner is hidden.
        if (geolocationManager.IsListening)
        {
            await HideBanner();
            return;
        }

        var locator = geolocationManager.CurrentProvider;
        if (locator == null)
        {
            return;
        }

        // No connection-lost banner is shown while the user is on the GNSS configuration screen.
        if (this._viewNavigation.CurrentScreen is GnssConfigurationMessage)
        {
            return;
        }

        // A terminated locator service has already hidden the banner, and no connection-lost
        // banner is added for it.
        if (this._underlyingLocatorServiceHasBeenDestroyed)
        {
            return;
        }

        var description = string.Format(CultureInfo.CurrentCulture, StringResources.GeoLocatorConnectionLostMessageFormat, locator.ProviderName);

        // Was disconnected
        if (this._application.Platform == ApplicationPlatform.Android &&
            locator is IPortInfoGeoLocator portLocator &&
            portLocator.PortInfo.IsBluetoothSerial == true)
        {
            // For a Bluetooth serial port on Android, the banner adds a hint to check the device's
            // Bluetooth settings and offers only Dismiss, with no Reconnect.
            description = $"{description} {StringResources.CheckDeviceBluetoothSettingsMessage}";

            await ShowBannerWithDismiss(description);
        }
        else
        {
            // For all other providers the banner offers Reconnect and Dismiss, and the ??=
            // assignment keeps any banner that is already shown.
            _ = this._banner ??= await BannerNotification.ShowError(description, NotificationAction.ForAction(Reconnect, StringResources.Reconnect),
                    NotificationAction.ForAction(HideBanner, StringResources.Dismiss));
        }
    }
}
