/*
 * Wraps another geolocation manager, forwarding nearly every member to it, and after a navigation
 * session starts it checks whether the current provider's GNSS receiver is set to a lower update
 * rate than ten per second. StartNavigationSession starts the session through the wrapped manager,
 * then dispatches on the receiver's type to an overload that finds that receiver's update-rate
 * configuration and its pick-list parameter. The Hemisphere and both ublox-configuration overloads
 * meet in one shared method that refreshes the configuration from the device, compares the
 * selected rate with the target and, if the target is offered, shows a notification whose
 * AutoConfigure action selects it and saves it back. Once that prompt has been shown, a flag makes
 * later checks return at once.
 */
using GARRINIX.Devices.Hemisphere;
using System.Globalization;
using System.Linq;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Ublox;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using HemisphereUpdateRateConfiguration = GARRINIX.Devices.Hemisphere.UpdateRateConfiguration;
using UbloxUpdateRateConfiguration = GARRINIX.Devices.Ublox.UpdateRateConfiguration;

namespace Galsanex;

/// <summary>
/// A <see cref="IGeolocationManager"/> decorator that automatically configures the
/// <see cref="IGeoLocator.CurrentProvider"/> for the highest supported output rate (10Hz).
/// </summary>
[Decorator(typeof(IGeolocationManager))]
public sealed class AutoConfiguringGeolocationManager : IGeolocationManager, IGeoLocator, IGeoLocationSessionProvider
{
    /// <summary>
    /// Target rate passed directly by the ublox-configuration overloads, and the fallback when the
    /// Hemisphere configuration reports no maximum rate.
    /// </summary>
    private const ReceiverUpdateRates OptimalRate = ReceiverUpdateRates.Ten;

    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Set just before the notification is shown and never reset, so every later check returns
    /// immediately whatever the user chose, Ignore included.
    /// </summary>
    private bool _userDecided;
    /// <summary>
    /// Assigned only through SetDecoratee, which rejects null, so the forwarding members can rely
    /// on it being non-null.
    /// </summary>
    private IGeolocationManager _decoratee;

    /// <summary>
    /// Initializes a new instance of the <see cref="AutoConfiguringGeolocationManager"/> class.
    /// </summary>
    /// <param name="geolocationManager">The underlying geolocation manager.</param>
    /// <param name="loggerFactory">The logger factory.</param>
    public AutoConfiguringGeolocationManager(
        IGeolocationManager geolocationManager,
        ILoggerFactory loggerFactory) : this(geolocationManager)
    {
        // The chained private constructor has already run, so a null decoratee throws before the
        // logger factory is checked.
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<AutoConfiguringGeolocationManager>();
    }

    /// <inheritdoc />
    public async Task<IGeoLocationSession> StartNavigationSession()
    {
        // The session is started first and configuration then reads CurrentProvider; errors during
        // configuration are caught and logged inside ConfigureForBestNavigation, so they do not
        // prevent the started session from being returned.
        var session = await _decoratee.TryStartNavigationSession().ConfigureAwait(false);
        await ConfigureForBestNavigation(CurrentProvider).ConfigureAwait(false);
        return session;
    }

    /// <summary>
    /// Configures the specified geolocation provider for best navigation.
    /// </summary>
    /// <param name="locator">The geolocation provider to configure.</param>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    public async Task ConfigureForBestNavigation(IGeoLocator locator)
    {
        if (_userDecided)
        {
            return; // The notification has already been shown once
        }

        // Only locators backed by a GNSS receiver have anything to configure; other locators, and
        // null, return quietly.
        if (locator is not IGnssReceiverGeoLocator gnssGeolocator)
        {
            return;
        }

        try
        {
            // Receivers of any type not listed fall through unchanged, and a receiver matching
            // several listed types goes to the first matching case.
            switch (gnssGeolocator.Receiver)
            {
                case HemisphereReceiver hemisphereReceiver:
                    await ConfigureForBestNavigation(locator, hemisphereReceiver).ConfigureAwait(false);
                    break;

                case ArcherGnssExpansionReceiver spireReceiver:
                    await ConfigureForBestNavigation(locator, spireReceiver).ConfigureAwait(false);
                    break;

                case SpireUbloxReceiver ubloxReceiver:
                    await ConfigureForBestNavigation(locator, ubloxReceiver).ConfigureAwait(false);
                    break;

                case ValoReceiver valoReceiver:
                    await ConfigureForBestNavigation(locator, valoReceiver).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Covers failures in refreshing, looking up items and showing the notification; if the
            // failure came before the flag was set, the next call will check again.
            _logger.LogError(ex, "Auto configuration for optimal navigation failed");
        }
    }

    private async Task ConfigureForBestNavigation(IGeoLocator locator, HemisphereReceiver hemisphereReceiver)
    {
        const ReceiverUpdateRates maxSupported = ReceiverUpdateRates.Ten;

        // A fresh configuration object is used, and its first pick-list parameter is taken as the
        // rate choice; without one there is nothing to compare.
        var updateRateConfiguration = new HemisphereUpdateRateConfiguration();
        var updateRateParameter = updateRateConfiguration.Parameters
            .OfType<PickListConfigurationParameter>()
            .FirstOrDefault();

        if (updateRateParameter is null)
        {
            return;
        }

        // Example: a null MaximumRate gives Ten; a reported maximum ordered above Ten is clamped
        // back to Ten, while one below Ten is kept as the target.
        var optimalRate = updateRateConfiguration.MaximumRate ?? OptimalRate;
        optimalRate = optimalRate > maxSupported ? maxSupported : optimalRate;
        await ConfigureForBestNavigation(
            locator,
            hemisphereReceiver,
            optimalRate,
            updateRateParameter,
            updateRateConfiguration).ConfigureAwait(false);
    }

    private async Task ConfigureForBestNavigation(IGeoLocator locator, ArcherGnssExpansionReceiver spireReceiver)
    {
        // Configuration index 1 must be the ublox update-rate configuration with a pick-list
        // parameter; anything else, including null, ends the attempt without a prompt.
        if (spireReceiver.GetConfiguration(1) is not UbloxUpdateRateConfiguration updateRateConfiguration)
        {
            return;
        }

        if (updateRateConfiguration.Parameter is not PickListConfigurationParameter updateRateParameter)
        {
            return;
        }

        await ConfigureForBestNavigation(
            locator,
            spireReceiver,
            OptimalRate,
            updateRateParameter,
            updateRateConfiguration).ConfigureAwait(false);
    }

    private async Task ConfigureForBestNavigation(IGeoLocator locator, UbloxReceiver ubloxReceiver)
    {
        // Same pattern as the overload above, but index 1 must hold a
        // SpireUpdateRateConfiguration.
        if (ubloxReceiver.GetConfiguration(1) is not SpireUpdateRateConfiguration updateRateConfiguration)
        {
            return;
        }

        if (updateRateConfiguration.Parameter is not PickListConfigurationParameter updateRateParameter)
        {
            return;
        }

        await ConfigureForBestNavigation(
            locator,
            ubloxReceiver,
            OptimalRate,
            updateRateParameter,
            updateRateConfiguration).ConfigureAwait(false);
    }

    private async Task ConfigureForBestNavigation(
        IGeoLocator locator,
        IGnssReceiver receiver,
        ReceiverUpdateRates optimalRate,
        PickListConfigurationParameter updateRateParameter,
        ReceiverConfiguration updateRateConfiguration)
    {
        // Refreshing reads the receiver's current values, so SelectedItem reflects the device
        // rather than the object's defaults.
        await updateRateConfiguration.Refresh(receiver).ConfigureAwait(false);
        // No selection, or a selected item that is not an update rate, means the current rate is
        // unknown and no prompt is shown.
        if (updateRateParameter.SelectedItem?.Item is not ReceiverUpdateRates currentRate)
        {
            return;
        }

        // Rates are ordered by their enum values: with current Ten and target Ten this returns;
        // with any lower current rate it continues.
        if (currentRate >= optimalRate)
        {
            return;
        }

        // The cast throws for an item that is not an update rate, which reaches the catch in the
        // public method and is logged; if the target rate is not offered, no prompt is shown.
        var optimalRateItem = updateRateParameter.AvailableItems
            .FirstOrDefault(i => (ReceiverUpdateRates)i.Item == optimalRate);
        if (optimalRateItem is null)
        {
            return;
        }

        // Set before the notification is awaited, so the check is not repeated while the prompt is
        // open or after the user dismisses it.
        _userDecided = true;
        // The message is formatted in the current culture with the provider's name; the Ignore
        // action does nothing to the receiver.
        await UserNotification.ShowNormal(
                string.Format(CultureInfo.CurrentCulture, StringResources.NonOptimalReceiverNavigationConfigurationMessageFormat, locator.ProviderName),
                string.Empty,
                NotificationAction.ForAction(
                    async () =>
                    {
                        // The selection changes only when the user chooses AutoConfigure, and Save
                        // then writes it to the same receiver that was refreshed.
                        updateRateParameter.SelectedItem = optimalRateItem;
                        await updateRateConfiguration.Save(receiver).ConfigureAwait(false);
                    },
                    StringResources.AutoConfigure,
                    true),
                NotificationAction.NoOp(StringResources.Ignore))
            .ConfigureAwait(false);
    }

    #region IGeolocationManager Forwarding Members

    /// <summary>
    /// Reached only through the public constructor's this(...) call, which requires a logger
    /// factory as well.
    /// </summary>
    private AutoConfiguringGeolocationManager(IGeolocationManager decoratee)
    {
        SetDecoratee(decoratee);
    }

    private void SetDecoratee(IGeolocationManager decoratee)
    {
        _decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken)
    {
        // Like the other members in this region, this passes straight through with no
        // configuration check.
        return _decoratee.DetectAvailableProviders(cancellationToken);
    }

    /// <inheritdoc/>
    public Task EnableProvider(IGeoLocator locator)
    {
        return _decoratee.EnableProvider(locator);
    }

    /// <inheritdoc/>
    public IGeoLocator CurrentProvider => _decoratee.CurrentProvider;

    /// <inheritdoc/>
    public bool IsUserDisconnect
    {
        get => _decoratee.IsUserDisconnect;
        set => _decoratee.IsUserDisconnect = value;
    }

    /// <inheritdoc/>
    public IReadOnlyList<IGeoLocator> LastDetectedProviders => _decoratee.LastDetectedProviders;

    /// <inheritdoc/>
    public event EventHandler CurrentProviderChanged
    {
        // Handlers are stored on the wrapped manager, so removing one must pass the same delegate
        // that was added.
        add => _decoratee.CurrentProviderChanged += value;
        remove => _decoratee.CurrentProviderChanged -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs> ProviderDetected
    {
        add => _decoratee.ProviderDetected += value;
        remove => _decoratee.ProviderDetected -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs> ProviderRemoved
    {
        add => _decoratee.ProviderRemoved += value;
        remove => _decoratee.ProviderRemoved -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs> ProviderUpdated
    {
        add => _decoratee.ProviderUpdated += value;
        remove => _decoratee.ProviderUpdated -= value;
    }

    #endregion

    #region IGeoLocator Forwarding Members

    /// <inheritdoc/>
    public Task<GARRINIX.Positioning.GnssPosition?> GetLastKnownLocationAsync()
    {
        // These members forward to the wrapped manager itself, not to its CurrentProvider.
        return _decoratee.GetLastKnownLocationAsync();
    }

    /// <inheritdoc/>
    public Task<GARRINIX.Positioning.GnssPosition?> GetPositionAsync(TimeSpan? timeout, CancellationToken? cancellationToken)
    {
        return _decoratee.GetPositionAsync(timeout, cancellationToken);
    }

    /// <inheritdoc/>
    public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken)
    {
        return _decoratee.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);
    }

    /// <inheritdoc/>
    public Task<bool> StopListeningAsync()
    {
        return _decoratee.StopListeningAsync();
    }

    /// <inheritdoc/>
    public bool IsListening => _decoratee.IsListening;

    /// <inheritdoc/>
    public GARRINIX.Positioning.GnssPosition? LastReceivedPosition => _decoratee.LastReceivedPosition;

    /// <inheritdoc/>
    public string ProviderName => _decoratee.ProviderName;

    /// <inheritdoc/>
    public event EventHandler IsListeningChanged
    {
        add => _decoratee.IsListeningChanged += value;
        remove => _decoratee.IsListeningChanged -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<GARRINIX.Positioning.GnssPositionReceivedEventArgs> PositionChanged
    {
        add => _decoratee.PositionChanged += value;
        remove => _decoratee.PositionChanged -= value;
    }

    #endregion

    #region IGeoLocationSessionProvider Forwarding Members

    /// <inheritdoc/>
    public Task<IGeoLocationSession> StartCaptureSession()
    {
        // Capture sessions are forwarded without the update-rate check that StartNavigationSession
        // performs.
        return _decoratee.StartCaptureSession();
    }

    #endregion
}
