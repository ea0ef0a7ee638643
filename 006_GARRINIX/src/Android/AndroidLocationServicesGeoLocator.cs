/*
 * Wraps the Android LocationManager as a geolocator that can fetch one position or stream
 * positions continuously. Continuous mode creates a GeolocationContinuousListener, subscribes to
 * its position and error events, and registers it with each selected provider. Each incoming
 * Android location is converted and passed to SetCurrentPosition under a lock. IsListening mirrors
 * whether that listener field is set, and both StartListeningAsync and StopListening refresh it
 * after changing the field. Two static provider lists narrow which providers are used, and null or
 * empty means all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using AndroidApplication = Android.App.Application;

namespace GARRINIX.Android;

/// <summary>
/// Carries a raw Android location from the continuous listener to the geolocator, which converts it
/// with ToPosition.
/// </summary>
internal class LocationEventArgs : EventArgs
{
    public LocationEventArgs(global::Android.Locations.Location location)
    {
        Location = location;
    }

    public global::Android.Locations.Location Location { get; }
}

internal class LocationErrorEventArgs : EventArgs
{
    public LocationErrorEventArgs(string error)
    {
        Error = error;
    }

    public string Error { get; }
}

/// <summary>
///     Android implementation for Geolocator
/// </summary>
[Preserve(AllMembers = true)]
internal partial class GeolocationContinuousListener : Java.Lang.Object, ILocationListener
{
    /// <summary>
    /// Enabled, non-passive providers still counted as usable. It is locked on itself because
    /// enable, disable and status callbacks all change it.
    /// </summary>
    private readonly HashSet<string> _activeProviders = new();
    private readonly LocationManager _manager;
    private readonly TimeSpan _timePeriod;
    private string _activeProvider;

    private Location _lastLocation;

    private IList<string> _providers;

    public GeolocationContinuousListener(LocationManager manager, TimeSpan timePeriod, IList<string> providers)
    {
        _manager = manager;
        _timePeriod = timePeriod;
        _providers = providers;

        // Only providers enabled at construction are tracked. The passive provider is left out so
        // that it never keeps the set non-empty.
        foreach (var p in providers)
        {
            if (p != LocationManager.PassiveProvider && manager.IsProviderEnabled(p))
            {
                _activeProviders.Add(p);
            }
        }
    }

    /// <summary>
    ///     Occurs when location changes.
    /// </summary>
    public event EventHandler<LocationEventArgs> PositionChanged;

    /// <summary>
    ///     Occurs when there is an error retrieving position
    /// </summary>
    public event EventHandler<LocationErrorEventArgs> PositionError;

    private void OnPositionError(LocationErrorEventArgs e)
    {
        PositionError?.Invoke(this, e);
    }

    public void OnProviderDisabled(string provider)
    {
        if (provider == LocationManager.PassiveProvider)
        {
            return;
        }

        lock (_activeProviders)
        {
            // The error is raised only when this removal empties the set. Disabling an untracked
            // provider, or disabling the same one twice, does nothing.
            if (_activeProviders.Remove(provider))
            {
                if (_activeProviders.Count == 0)
                {
                    OnPositionError(new LocationErrorEventArgs("A position is not available"));
                }
            }
        }
    }

    public void OnProviderEnabled(string provider)
    {
        if (provider == LocationManager.PassiveProvider)
        {
            return;
        }

        lock (_activeProviders)
        {
            _activeProviders.Add(provider);
        }
    }

    /// <summary>
    /// Available re-adds the provider and OutOfService removes it. Any other status, such as
    /// TemporarilyUnavailable, is ignored, so brief outages raise no error.
    /// </summary>
    public void OnStatusChanged(string provider, Availability status, Bundle extras)
    {
        switch (status)
        {
            case Availability.Available:
                OnProviderEnabled(provider);
                break;

            case Availability.OutOfService:
                OnProviderDisabled(provider);
                break;
        }
    }

    /// <summary>
    /// Converts milliseconds to a TimeSpan at 10,000 ticks per millisecond. For example, 1500
    /// becomes 15,000,000 ticks, which is 1.5 s.
    /// </summary>
    private static TimeSpan GetTimeSpan(long time)
    {
        return new TimeSpan(10000 * time);
    }
}

/// <summary>
///     Geolocator based on the Android location services
/// </summary>
[Preserve(AllMembers = true)]
public sealed class AndroidLocationServicesGeoLocator : LocationServicesGeolocator, IPortInfoGeoLocator
{
    /// <summary>
    /// Filters providers for one-shot requests. Null or empty means every provider from Providers
    /// is used.
    /// </summary>
    public static string[] ProvidersToUse { get; set; } = new string[0];
    /// <summary>
    /// The same kind of filter, applied only when StartListeningAsync registers providers.
    /// </summary>
    public static string[] ProvidersToUseWhileListening { get; set; } = new string[0];
    private readonly ILogger _logger;

    /// <summary>
    /// Serializes SetCurrentPosition calls made from listener callbacks.
    /// </summary>
    private readonly object _positionSync = new object();

    private GeolocationContinuousListener _listener;

    private LocationManager _locationManager;

    private GeolocationSingleListener _singleListener;
    /// <summary>
    /// Providers registered by the latest StartListeningAsync. StopListening loops over its count
    /// when removing updates.
    /// </summary>
    private List<string> ListeningProviders { get; } = new();

    public SerialPortInfo PortInfo { get; } = GetPortInfo();

    public AndroidLocationServicesGeoLocator(ILogger logger)
    {
        // Default accuracy of 100 metres.
        DesiredAccuracy = 100;

        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    ///     Desired Accuracy in meters
    /// </summary>
    public double DesiredAccuracy { get; set; }

    /// <summary>
    ///     Gets if device supports heading
    /// </summary>
    /// <returns>True if compass or other available heading, False if not</returns>
    public new bool SupportsHeading => true;

    /// <summary>
    ///     Gets if Geolocation is avialable and enabled to get a position from
    /// </summary>
    public bool IsGeolocationAvailable => Providers.Length > 0;

    /// <summary>
    /// Passive and "local_database" are ignored here, while IsGeolocationAvailable counts every
    /// provider, disabled ones included. So availability can be true while this is false.
    /// </summary>
    public bool IsGeolocationEnabled => Providers.Any(p => !IgnoredProviders.Contains(p) && Manager.IsProviderEnabled(p));

    private string[] IgnoredProviders => new[] { LocationManager.PassiveProvider, "local_database" };

    private LocationManager Manager
    {
        // Obtained from the application context on first use, then cached.
        get { return _locationManager ??= (LocationManager)AndroidApplication.Context.GetSystemService(Context.LocationService); }
    }

    /// <summary>
    /// GetProviders(false) lists providers whether or not they are enabled.
    /// </summary>
    private string[] Providers => Manager.GetProviders(false).ToArray();

    protected override void Dispose(bool disposing)
    {
        // Both disposal paths unregister the continuous listener.
        StopListening();
    }

    protected override ValueTask DisposeAsyncInternal()
    {
        StopListening();

        return base.DisposeAsyncInternal();
    }

    private void UpdateIsListening()
    {
        // A continuous session exists exactly while _listener is non-null.
        IsListening = _listener != null;
    }

    /// <summary>
    ///     Gets the last known location.
    /// </summary>
    public override async Task<GnssPosition> GetLastKnownLocationAsync()
    {
        // Every public async entry point checks and requests permission before touching the
        // manager.
        await GeolocationUtils
           .CheckAndRequestLocationPermission(GeoLocatorPermission.InUse)
           .ConfigureAwait(false);

        Location bestLocation = null;
        // Every provider is queried, disabled ones included, since a stale fix may still be
        // stored. Providers that return null are skipped, and if all do the method returns null.
        foreach (var provider in Providers)
        {
            var location = Manager.GetLastKnownLocation(provider);
            if (location == null)
            {
                continue;
            }

            if (GeolocationUtils.IsBetterLocation(location, bestLocation))
            {
                bestLocation = location;
            }
        }

        return bestLocation == null ? null : bestLocation.ToPosition(ProviderName);
    }

    /// <summary>
    ///     Gets position async with specified parameters
    /// </summary>
    /// <param name="timeout">Timeout to wait, Default Infinite</param>
    /// <param name="cancelToken">Cancelation token</param>
    /// <returns>Position of device</returns>
    public override async Task<GnssPosition> GetPositionAsync(
        TimeSpan? timeout,
        CancellationToken? cancelToken = null)
    {
        await GeolocationUtils
           .CheckAndRequestLocationPermission(GeoLocatorPermission.InUse)
           .ConfigureAwait(false);

        var tcs = new TaskCompletionSource<GnssPosition>();

        // Without a running session, a dedicated single listener is registered. Otherwise the
        // method waits for the next position from the running session.
        if (!IsListening)
        {
            // For example, with ProvidersToUse = {"gps"} and device providers {"passive", "gps",
            // "network"}, only "gps" is requested.
            var providers = Providers.Where(provider =>
                ProvidersToUse == null || ProvidersToUse.Length == 0 || ProvidersToUse.Contains(provider))
               .ToList();

            // Callbacks are delivered on the calling thread's Looper when it has one, otherwise on
            // the main thread.
            var looper = Looper.MyLooper() ?? Looper.MainLooper;

            // The completion callback passed here unregisters the listener from the manager, and
            // it does nothing once _singleListener is null.
            _singleListener = new GeolocationSingleListener(Manager, timeout, providers,
                () =>
                {
                    if (_singleListener == null)
                    {
                        return;
                    }

                    for (var i = 0; i < providers.Count; i++)
                    {
                        Manager.RemoveUpdates(_singleListener);
                    }
                });

            if (cancelToken != null)
            {
                // On cancellation the listener is cancelled and unregistered. The true argument
                // runs this callback on the captured synchronization context.
                cancelToken.Value.Register(
                    () =>
                    {
                        // Cancel and remove updates
                        _singleListener.Cancel();
                        for (var i = 0; i < providers.Count; i++)
                        {
                            Manager.RemoveUpdates(_singleListener);
                        }
                    }, true);
            }

            // A minimum time and distance of 0 ask each provider for its first fix as soon as it
            // has one.
            for (var i = 0; i < providers.Count; i++)
            {
                Manager.RequestLocationUpdates(providers[i], 0, 0, _singleListener, looper);
            }

            // Completes with whatever result the single listener produces for the first fix.
            var location = await _singleListener.Task;

            return location.ToPosition(ProviderName);
        }

        if (cancelToken != null)
        {
            // Cancelling the token ends the wait.
            cancelToken.Value.Register(() => tcs.TrySetCanceled());
        }

        EventHandler<GnssPositionReceivedEventArgs> gotLocation = null;
        // The handler removes itself after the first position, so later positions don't reach the
        // finished task. TrySetResult avoids a throw if cancellation wins the race.
        gotLocation = (s, e) =>
        {
            tcs.TrySetResult(e.Position);
            PositionChanged -= gotLocation;
        };

        PositionChanged += gotLocation;

        return await tcs.Task;
    }

    /// <inheritdoc />
    public override async Task<bool> StartListeningAsync(
        TimeSpan minimumTime,
        double minimumDistance,
        CancellationToken? cancellationToken = null)
    {
        await GeolocationUtils
           .CheckAndRequestLocationPermission(GeoLocatorPermission.InUse)
           .ConfigureAwait(false);

        var minTimeMilliseconds = minimumTime.TotalMilliseconds;
        // Negative values are rejected, and zero is allowed.
        if (minTimeMilliseconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumTime));
        }

        if (minimumDistance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumDistance));
        }

        // Only one continuous session can run at a time, so stop the current one first.
        if (IsListening)
        {
            throw new InvalidOperationException("This Geolocator is already listening");
        }

        var providers = Providers;

        // The listener receives every provider, not the filtered list. It therefore raises
        // PositionError only after every provider enabled at start has been disabled.
        _listener = new GeolocationContinuousListener(Manager, minimumTime, providers);
        _listener.PositionChanged += OnListenerPositionChanged;
        _listener.PositionError += OnListenerPositionError;

        // IsListening is set before registering, so the first callbacks aren't dropped by the
        // check in OnListenerPositionChanged.
        UpdateIsListening();

        var looper = Looper.MyLooper() ?? Looper.MainLooper;

        // Cleared so that StopListening counts only this session's providers.
        ListeningProviders.Clear();

        foreach (var provider in providers)
        {
            if ((ProvidersToUseWhileListening != null && ProvidersToUseWhileListening.Length != 0 &&
                 !ProvidersToUseWhileListening.Contains(provider)))
            {
                continue;
            }

            ListeningProviders.Add(provider);
            // The time is truncated by the cast, so 2.5 s becomes 2500 ms and 1.9999 ms becomes 1.
            // The distance is narrowed to float.
            Manager.RequestLocationUpdates(
                provider,
                (long)minTimeMilliseconds,
                (float)minimumDistance,
                _listener,
                looper);
        }

        return true;
    }

    public override Task<bool> StopListeningAsync()
    {
        return Task.FromResult(StopListening());
    }

    /// <summary>
    /// Describes this geolocator as a port entry, with DeviceId and PortName both set to the class
    /// name. It is static so that the PortInfo initializer can call it.
    /// </summary>
    public static SerialPortInfo GetPortInfo()
    {
        return new SerialPortInfo
        {
            DisplayName = Name,
            IsBluetoothSerial = false,
            DeviceId = nameof(AndroidLocationServicesGeoLocator),
            PortName = nameof(AndroidLocationServicesGeoLocator),
        };
    }

    private void OnListenerPositionChanged(object sender, LocationEventArgs e)
    {
        // Drops any callback that arrives after StopListening has cleared the listener.
        if (!IsListening) // ignore anything that might come in afterwards
        {
            return;
        }

        lock (_positionSync)
        {
            var position = e.Location.ToPosition(ProviderName);

            SetCurrentPosition(position);
        }
    }

    /// <summary>
    /// Stops the session when the listener reports that no usable provider is left. As an async
    /// void event handler, nothing awaits it.
    /// </summary>
    private async void OnListenerPositionError(object sender, LocationErrorEventArgs e)
    {
        await StopListeningAsync();
    }

    /// <summary>
    /// Returns true whether or not a session was running, so repeated calls are harmless.
    /// </summary>
    private bool StopListening()
    {
        if (_listener == null)
        {
            return true;
        }

        if (ListeningProviders == null)
        {
            return true;
        }

        var providers = ListeningProviders;

        // Events are unhooked first, so no callback can reach the geolocator while updates are
        // being removed.
        _listener.PositionChanged -= OnListenerPositionChanged;
        _listener.PositionError -= OnListenerPositionError;

        for (var i = 0; i < providers.Count; i++)
        {
            // Exceptions from RemoveUpdates are swallowed, so teardown always reaches the lines
            // that clear _listener and reset IsListening.
            try
            {
                Manager.RemoveUpdates(_listener);
            }
            catch (Exception)
            {
            }
        }

        _listener = null;

        UpdateIsListening();

        return true;
    }
}
