/*
 * Keeps a single Android bound-service connection for geolocation and exposes it through proxy
 * objects that each carry one configuration. The static class owns the shared state: the bound
 * activity, the active configuration and locator, and a flag recording whether the locator was
 * listening when the activity unbound. Proxy instances call GetServiceGeoLocator before each
 * operation. That call reuses the bound locator when the configuration matches; otherwise it
 * stops, detaches and unbinds the old locator and then binds the service again. Bind and Unbind
 * follow the activity lifecycle, and events from the active locator are raised again through
 * static events, so subscribers stay attached across a rebind.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Util;
using LorroMex.Android.Bluetooth;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Java.Lang;
using StringBuilder = System.Text.StringBuilder;

namespace GARRINIX.Android;

public static class ServiceGeoLocatorProxy
{
    private static GeoLocatorServiceConfiguration _activeConfiguration;
    private static IGeoLocator _activeLocator;
    /// <summary>
    /// Unbind sets this when the service was listening, so the next Bind can restart listening;
    /// Bind clears it in both branches.
    /// </summary>
    private static bool _restartLocator;
    internal static readonly string Tag = "ServiceGeoLocatorProxy";
    internal static readonly GeoLocatorServiceConnection Connection = new();

    internal static Activity BoundActivity;
    internal static event EventHandler<GnssPositionReceivedEventArgs> PositionChanged;

    internal static event EventHandler IsListeningChanged;

    public static void Bind<T>(Activity activity)
    where T : GeoLocatorService
    {
        BoundActivity = activity;
        // If no locator was ever created there is nothing to rebind, and the first binding happens
        // later in GetServiceGeoLocator using this activity.
        if (_activeLocator is null)
        {
            return;
        }
        // Rebinding runs on a thread-pool task so Bind returns at once. It reuses the last active
        // configuration, so the service comes back with the same source.
        Task.Run(async () => {
            Intent intent = new(BoundActivity, typeof(T));
            intent.PutExtra("com.sytador.geolocator.service.config", _activeConfiguration);
            await Connection.BindServiceAsync(activity, intent, CancellationToken.None);
            Log.Debug(Tag, $"Bound to {nameof(GeoLocatorService)}");
            // The service instance can differ after a rebind, so the event handlers are moved onto
            // it.
            UpdateActiveLocator(Connection.Binder.TypedService);
            // A restart only happens when the service is not already listening, and it uses a
            // one-second minimum interval and zero minimum distance.
            if (_restartLocator && !Connection.Binder.TypedService.IsListening)
            {
                //if the location services are not restarted when the bind is established the service can not start listening in certain cases
                _restartLocator = false;
                Log.Debug(Tag, "Auto restarting GeoLocator on service bind");
                await Connection.Binder.TypedService.StartListeningAsync(TimeSpan.FromSeconds(1), 0).ConfigureAwait(false);
            }
            else
            {
                _restartLocator = false;
            }
        }).DoNotAwait();
    }

    public static void Unbind()
    {
        if (BoundActivity is null)
        {
            return;
        }
        if (Connection.Binder is not null)
        {
            // A null service counts as not listening.
            _restartLocator = Connection.Binder.TypedService?.IsListening == true;
            Connection.UnbindService();
        }
        BoundActivity = null;
    }

    internal static async Task<IGeoLocator> GetServiceGeoLocator<T>(GeoLocatorServiceConfiguration configuration)
    where T : GeoLocatorService
    {
        using CancellationTokenSource tokenSource = new(TimeSpan.FromSeconds(45));
        // The 45-second token covers both unbinding the old service and binding the new one. When
        // the requested configuration is == to the active one, the bound locator is returned.
        // Otherwise the old locator is stopped and detached from the static events before it is
        // unbound, so its events stop reaching subscribers.
        if (_activeLocator is not null)
        {
            if (configuration == _activeConfiguration)
            {
                return _activeLocator;
            }
            Log.Info(Tag, $"Unbinding from previous {nameof(GeoLocatorService)} because config changed");
            await _activeLocator.StopListeningAsync().ConfigureAwait(false);
            _activeLocator.PositionChanged -= WhenPositionChanges;
            _activeLocator.IsListeningChanged -= WhenIsListeningChanged;
            _activeLocator = null;
            await Connection.UnbindServiceAsync(tokenSource.Token);
        }
        if (BoundActivity is null)
        {
            throw new InvalidOperationException("The service based locator can not be created because an activity has not been bound to the service proxy");
        }
        Log.Debug(Tag, $"Binding to {nameof(GeoLocatorService)} using {configuration.ServiceType} configuration");
        Intent intent = new(BoundActivity, typeof(T));
        // The configuration reaches the service as an intent extra, under the same key that Bind
        // uses.
        intent.PutExtra("com.sytador.geolocator.service.config", configuration);
        await Connection.BindServiceAsync(BoundActivity, intent, tokenSource.Token).ConfigureAwait(false);
        _activeConfiguration = configuration;
        if (Connection.Binder?.TypedService is null)
        {
            throw new InvalidOperationException("The service based locator was not assigned by the service");
        }
        UpdateActiveLocator(Connection.Binder.TypedService);
        return _activeLocator;
    }

    /// <summary>
    /// Moves the event handlers from the previous locator to the new one. Passing the same instance
    /// does nothing, and passing null only detaches. Raising IsListeningChanged right after
    /// subscribing lets listeners see the new locator's state without waiting for its next change.
    /// </summary>
    private static void UpdateActiveLocator(IGeoLocator locator)
    {
        if (_activeLocator is not null)
        {
            if (locator is not null && ReferenceEquals(locator, _activeLocator))
            {
                return;
            }
            Log.Debug(Tag, $"Geolocator service is unsubscribing from {_activeLocator.ProviderName} ({_activeLocator.GetHashCode()})");
            _activeLocator.PositionChanged -= WhenPositionChanges;
            _activeLocator.IsListeningChanged -= WhenIsListeningChanged;
            _activeLocator = null;
        }
        _activeLocator = locator;
        if (locator is not null)
        {
            Log.Debug(Tag, $"Subscribing to {locator.ProviderName} via service binding ({locator.GetHashCode()})");
            locator.PositionChanged += WhenPositionChanges;
            locator.IsListeningChanged += WhenIsListeningChanged;
            WhenIsListeningChanged(locator, EventArgs.Empty);
        }
    }

    private static void WhenIsListeningChanged(object sender, EventArgs e)
    {
        IsListeningChanged?.Invoke(sender, e);
    }

    private static void WhenPositionChanges(object sender, GnssPositionReceivedEventArgs e)
    {
        PositionChanged?.Invoke(sender, e);
    }

}

/// <summary>
/// Each instance holds one configuration but shares the static connection. Two proxies with
/// different configurations therefore rebind the service whenever calls alternate between them.
/// </summary>
public sealed class ServiceGeoLocatorProxy<T>
    : INmeaGeoLocator, IPortInfoGeoLocator, IGnssReceiverGeoLocator, IGeoLocationSessionProvider
    where T : GeoLocatorService
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceGeoLocatorProxy" /> class.
    /// </summary>
    /// <param name="providerName"></param>
    /// <param name="serviceConfiguration"></param>
    public ServiceGeoLocatorProxy(string providerName, GeoLocatorServiceConfiguration serviceConfiguration)
    {
        ProviderName = providerName;
        ServiceConfiguration = serviceConfiguration;
        // Port info is derived once from the configuration and does not depend on the bound
        // service.
        PortInfo = GetPortInfo(serviceConfiguration);
    }

    public GeoLocatorServiceConfiguration ServiceConfiguration { get; }

    /// <summary>
    /// Null when no service is bound or when the bound service is not a T; the read-only members
    /// below then return null or false.
    /// </summary>
    private static T Service => ServiceGeoLocatorProxy.Connection?.Binder?.TypedService as T;

    async Task<IGeoLocationSession> IGeoLocationSessionProvider.StartCaptureSession()
    {
        return await Service!.StartCaptureSession().ConfigureAwait(false);
    }

    async Task<IGeoLocationSession> IGeoLocationSessionProvider.StartNavigationSession()
    {
        return await Service!.StartNavigationSession().ConfigureAwait(false);
    }

    public IGnssReceiver Receiver => Service?.Receiver;

    public bool IsListening => Service?.IsListening == true;
    /// <summary>
    /// Subscriptions go to the static event, so every proxy instance receives events from the
    /// active locator, not only from its own.
    /// </summary>
    public event EventHandler IsListeningChanged
    {
        add => ServiceGeoLocatorProxy.IsListeningChanged += value;
        remove => ServiceGeoLocatorProxy.IsListeningChanged -= value;
    }

    public string ProviderName { get; }

    public GnssPosition LastReceivedPosition => Service?.LastReceivedPosition;

    /// <summary>
    /// The receiver's provider is used first; the service's own provider is the fallback when there
    /// is no receiver or the receiver returns null.
    /// </summary>
    public IGnssDataProvider DataProvider => Receiver?.DataProvider ?? Service?.DataProvider;

    public INmeaProcessor NmeaProcessor => Receiver?.NmeaProcessor ?? Service?.NmeaProcessor;

    /// <summary>
    /// This first binds or rebinds to this proxy's configuration, which can wait up to the
    /// 45-second timeout before the position request starts.
    /// </summary>
    public async Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = default, CancellationToken? token = default)
    {
        IGeoLocator locator = await ServiceGeoLocatorProxy.GetServiceGeoLocator<T>(ServiceConfiguration).ConfigureAwait(false);
        return await locator.GetPositionAsync(timeout, token).ConfigureAwait(false);
    }

    public event EventHandler<GnssPositionReceivedEventArgs> PositionChanged
    {
        add => ServiceGeoLocatorProxy.PositionChanged += value;
        remove => ServiceGeoLocatorProxy.PositionChanged -= value;
    }

    public Task<GnssPosition> GetLastKnownLocationAsync()
    {
        // Returns the cached position without contacting the service; the result is null when no
        // service is bound or nothing has been received.
        return Task.FromResult(LastReceivedPosition);
    }

    public async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance,
        CancellationToken? cancellationToken = null)
    {
        IGeoLocator locator = await ServiceGeoLocatorProxy.GetServiceGeoLocator<T>(ServiceConfiguration).ConfigureAwait(false);
        return await locator.StartListeningAsync(minimumTime, minimumDistance, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stopping also goes through GetServiceGeoLocator, so it binds the service if the service is
    /// unbound or uses another configuration.
    /// </summary>
    public async Task<bool> StopListeningAsync()
    {
        IGeoLocator locator = await ServiceGeoLocatorProxy.GetServiceGeoLocator<T>(ServiceConfiguration).ConfigureAwait(false);
        return await locator.StopListeningAsync().ConfigureAwait(false);
    }

    public SerialPortInfo PortInfo { get; }

    /// <summary>
    /// Bluetooth uses the device address as both the identifier and the port name; any other source
    /// value throws ArgumentOutOfRangeException.
    /// </summary>
    private static SerialPortInfo GetPortInfo(GeoLocatorServiceConfiguration configuration)
    {
        return configuration.ServiceType switch
        {
            GeoLocatorServiceSource.LocationServices => AndroidLocationServicesGeoLocator.GetPortInfo(),
            GeoLocatorServiceSource.Fused => Services.FusedLocationGeoLocator.GetPortInfo(),
            GeoLocatorServiceSource.Nmea => AndroidNmeaListener.GetPortInfo(),
            GeoLocatorServiceSource.Bluetooth => new SerialPortInfo
            {
                DeviceId = configuration.BluetoothDevice.Address,
                DisplayName = configuration.BluetoothDevice.GetDisplayName(),
                PortName = configuration.BluetoothDevice.Address,
                IsBluetoothSerial = true
            },
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
