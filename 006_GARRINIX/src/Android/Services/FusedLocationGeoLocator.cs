/*
 * Wraps the Google Play Services fused location client as a geolocator. Instances come only from
 * TryCreate, which checks Play Services availability once per process. The constructor builds a
 * high-accuracy request, subscribes a callback and asks for the last known location, so a position
 * can be set before listening starts. Continuous updates and the last-location result both pass
 * through UpdatePosition into the base class's current position, while GetPositionAsync asks the
 * client for a single fresh fix instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Gms.Common;
using Android.Gms.Extensions;
using Android.Gms.Location;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Java.Lang;
using Exception = System.Exception;
using Object = Java.Lang.Object;
using Task = Android.Gms.Tasks.Task;
using GmsCancellationTokenSource = Android.Gms.Tasks.CancellationTokenSource;
using IOnCompleteListener = Android.Gms.Tasks.IOnCompleteListener;

namespace GARRINIX.Android.Services;

public sealed class FusedLocationGeoLocator : GeoLocatorBase, IPortInfoGeoLocator
{
    /// <summary>
    /// Intervals are in milliseconds: updates are requested every second but accepted as often as
    /// every half second when they are available.
    /// </summary>
    private const int FastUpdateInterval = 500;
    public const string Name = "Location Services";
    private const int UpdateInterval = 1000;
    private readonly LocationCallback _locationCallback;
    private readonly FusedLocationProviderClient _locationClient;
    private readonly LocationRequest _locationRequest;
    private readonly ILogger _logger;
    /// <summary>
    /// This is the same static port info that the service proxy reports for the fused source.
    /// </summary>
    public SerialPortInfo PortInfo { get; } = GetPortInfo();

    /// <summary>
    /// Initializes a new instance of the <see cref="FusedLocationGeoLocator" /> class.
    /// </summary>
    /// <param name="logger"></param>
    private FusedLocationGeoLocator(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _locationClient = LocationServices.GetFusedLocationProviderClient(global::Android.App.Application.Context);
        _locationCallback = new LocationCallback();
        _locationCallback.LocationResult += WhenLocationReceived;
        _locationRequest = LocationRequest.Create();
        _locationRequest.SetInterval(UpdateInterval);
        _locationRequest.SetFastestInterval(FastUpdateInterval);
        _locationRequest.SetPriority(LocationRequest.PriorityHighAccuracy);
        // Fire-and-forget: the result arrives later through LocationListener, and a permission
        // failure is only logged.
        GetLastLocation();
    }

    public static bool TryCreate(ILogger logger, out FusedLocationGeoLocator locator)
    {
        if (!IsSupported)
        {
            locator = null;
            return false;
        }
        locator = new FusedLocationGeoLocator(logger);
        return true;
    }

    /// <summary>
    /// Evaluated on first access and cached, so a later change in Play Services availability is not
    /// seen.
    /// </summary>
    private static readonly Lazy<bool> InternalIsSupported = new(() => GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(global::Android.App.Application.Context) == ConnectionResult.Success);

    public static bool IsSupported => InternalIsSupported.Value;

    /// <summary>
    /// The callback is detached and updates are removed only on the explicit-dispose path.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }
        _locationCallback.LocationResult -= WhenLocationReceived;
        StopListening();
    }

    protected override ValueTask DisposeAsyncInternal()
    {
        _locationCallback.LocationResult -= WhenLocationReceived;
        StopListening();
        return base.DisposeAsyncInternal();
    }

    public override string ProviderName => Name;

    public override async Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null)
    {
        // The .NET token is bridged to a Play Services token, so cancelling it cancels the pending
        // request; the registration is disposed when execution leaves the try block.
        GmsCancellationTokenSource tokenSource = new();
        try
        {
            using CancellationTokenRegistration registration = (token ?? CancellationToken.None).Register(() => tokenSource.Cancel());
            Object result = await _locationClient.GetCurrentLocation(LocationRequest.PriorityHighAccuracy, tokenSource.Token);
            // A result that is not a Location, such as no fix, yields null.
            return result is Location getCurrentLocation ? GeolocationUtils.ToPosition(getCurrentLocation, ProviderName) : null;
        }
        catch (SecurityException e)
        {
            // Losing the location permission returns null instead of throwing.
            _logger.Error("Could not get the current location as location permissions seem to have been lost", e);
            return null;
        }
    }

    public override async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance,
        CancellationToken? cancellationToken = null)
    {
        // Updates are delivered on the main looper. IsListening is set only after the registration
        // task completes, so a failure there propagates and leaves the flag unchanged.
        await _locationClient.RequestLocationUpdatesAsync(_locationRequest, _locationCallback, Looper.MainLooper)
            .ConfigureAwait(false);
        IsListening = true;
        return true;
    }

    public override async Task<bool> StopListeningAsync()
    {
        // Stopping when not listening is a successful no-op.
        if (!IsListening)
        {
            return true;
        }
        await _locationClient.RemoveLocationUpdatesAsync(_locationCallback).ConfigureAwait(false);
        IsListening = false;
        return true;
    }

    public static SerialPortInfo GetPortInfo()
    {
        return new SerialPortInfo
        {
            DisplayName = Name,
            IsBluetoothSerial = false,
            DeviceId = nameof(FusedLocationGeoLocator),
            PortName = nameof(FusedLocationGeoLocator)
        };
    }

    private void GetLastLocation()
    {
        try
        {
            _locationClient.GetLastLocation().AddOnCompleteListener(new LocationListener(this));
        }
        catch (SecurityException ex)
        {
            _logger.Error("Location permissions seem to have been lost", ex);
        }
    }

    private void StopListening()
    {
        // Synchronous counterpart used by both dispose paths; the task it returns is not awaited.
        _locationClient.RemoveLocationUpdates(_locationCallback);
    }

    private void UpdatePosition(GnssPosition position)
    {
        // WhenLocationReceived passes null when the result has no last location; that value is
        // dropped so the current position keeps its previous value.
        if (position == default)
        {
            return;
        }
        SetCurrentPosition(position);
    }

    private void WhenLocationReceived(object sender, LocationCallbackResultEventArgs e)
    {
        UpdatePosition(e.Result.LastLocation is { } location ? GeolocationUtils.ToPosition(location, ProviderName) : null);
    }

    /// <summary>
    /// Derives from the Java Object type so it can be registered as a Play Services completion
    /// listener. A failed task and a result that is not a Location both end in a warning, and no
    /// position is set.
    /// </summary>
    private sealed class LocationListener : Object, IOnCompleteListener
    {
        private readonly FusedLocationGeoLocator _locator;

        public LocationListener(FusedLocationGeoLocator locator)
        {
            _locator = locator;
        }

        void IOnCompleteListener.OnComplete(Task task)
        {
            if (task.IsSuccessful && task.Result is Location result)
            {
                _locator.UpdatePosition(GeolocationUtils.ToPosition(result, _locator.ProviderName));
                return;
            }
            _locator._logger.Warn("The location result was not successful");
        }
    }
}
