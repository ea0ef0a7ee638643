/*
 * Provides device positions from the platform location service through Xamarin.Essentials and
 * converts each fix into a GnssPosition that is cached and published through SetCurrentPosition.
 * One-off requests go through GetPositionAsync, while StartListeningAsync runs a background loop
 * that polls for a location roughly every 200 ms until it is cancelled. The caller and the loop
 * coordinate through a cancellation source, the loop task and a completion source. The caller
 * awaits the completion source until permission is granted and the first cached fix is loaded, or
 * until that setup fails. StopListeningAsync cancels the loop and waits for it, and
 * StartListeningAsync calls it first so that only one loop runs at a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LorroMex;
using LorroMex.Logging;
using GARRINIX.Android;
using GARRINIX.Positioning;
using Xamarin.Essentials;

namespace GARRINIX.Devices;

/// <summary>
/// Implements a <see cref="LocationServicesGeolocator" /> that uses <see cref="Xamarin.Essentials.Geolocation" />
/// </summary>
public class EssentialsGeoLocator : LocationServicesGeolocator, IPortInfoGeoLocator
{
    private readonly ILogger _logger;
    private readonly IPermissionsService _permissions;

    /// <summary>
    /// Created fresh by each StartListening call, then disposed and nulled by the loop's finally
    /// block when the loop ends.
    /// </summary>
    private CancellationTokenSource _listeningCancelationTokenSource;
    private Task _listeningTask;
    /// <summary>
    /// Signals the outcome of loop startup to the awaiting StartListeningAsync: true once setup
    /// succeeds, or the setup exception. It is nulled again after that await.
    /// </summary>
    private TaskCompletionSource<bool> _runningCompletion;

    /// <summary>
    /// Gets a device info
    /// </summary>
    public SerialPortInfo PortInfo { get; } =
        new SerialPortInfo
        {
            DisplayName = "Location Services",
            IsBluetoothSerial = false,
            DeviceId = nameof(EssentialsGeoLocator),
            PortName = nameof(EssentialsGeoLocator)
        };

    /// <summary>
    /// Initializes a new instance of the <see cref="EssentialsGeoLocator"/> class
    /// </summary>
    /// <param name="permissions">The permission service to use</param>
    /// <param name="logger">The logging system to use</param>
    public EssentialsGeoLocator(IPermissionsService permissions, ILogger logger)
    {
        _permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets a value indicating whether the periodic position updating is currently running
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Gets the <see cref="GeolocationAccuracy"/> requested based on a minimum distance value
    /// </summary>
    /// <param name="minimumDistance">The minimum distance (in meters) requested</param>
    /// <returns>The geolocation accuracy requested</returns>
    public static GeolocationAccuracy GetAccuracy(double minimumDistance)
    {
        // Maps a distance threshold to an accuracy tier; the bounds are inclusive, so 5 gives
        // Best, 50 gives High, 500 gives Medium and 600 gives Low.
        return minimumDistance switch
        {
            <= 5 => GeolocationAccuracy.Best,
            <= 100 => GeolocationAccuracy.High,
            <= 500 => GeolocationAccuracy.Medium,
            _ => GeolocationAccuracy.Low
        };
    }

    private GnssPosition ToPosition(Location result)
    {
        // Missing altitude and speed become NaN rather than zero. ReceiveTime is the local clock
        // at conversion, not the fix timestamp. Fixes flagged as coming from a mock provider are
        // marked as Simulation quality.
        var data = new GnssPosition(result.Timestamp.UtcDateTime, result.Latitude, result.Longitude,
            result.Altitude ?? double.NaN)
        {
            Accuracy = new GnssPositionAccuracy(null, null, null) {
                EstimatedHorizontalError = result.Accuracy,
                EstimatedVerticalError = result.VerticalAccuracy
            },
            PositionProviderName = ProviderName,
            PositionSourceType = PositionSourceType.IntegratedSystem,
            Speed = new Units.Speed(result.Speed ?? double.NaN),
            TrueHeading = result.Course,
            FixType = FixType.NotAvailable,
            ReceiveTime = DateTime.UtcNow,
            FixQuality = result.IsFromMockProvider ? FixQuality.Simulation : FixQuality.Manual
        };
        return data;
    }

    /// <inheritdoc />
    public override async Task<GnssPosition> GetLastKnownLocationAsync()
    {
        // Falls back to the cached LastReceivedPosition when the platform has no last known fix. A
        // platform fix returned here is not written to the cache.
        var result = await Geolocation.GetLastKnownLocationAsync();
        if (result is not null)
            return ToPosition(result);
        return LastReceivedPosition;
    }

    /// <inheritdoc />
    public override async Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null,
        CancellationToken? token = null)
    {
        _logger.Debug("Requesting location");
        const GeolocationAccuracy accuracy = GeolocationAccuracy.Best;
        // The Essentials request is dispatched on the main thread. A null timeout becomes
        // TimeSpan.Zero, and a null token becomes CancellationToken.None.
        var result = await MainThread.InvokeOnMainThreadAsync(() =>
                Geolocation.GetLocationAsync(new GeolocationRequest(accuracy, timeout ?? TimeSpan.Zero),
                    token ?? CancellationToken.None))
            .ConfigureAwait(false);

        // A null result returns null and leaves the cached position untouched.
        if (result is null)
            return null;

        var position = ToPosition(result);
        UpdateLastReceivedPosition(position);
        _logger.Debug($"Received location {position}");
        return position;
       
    }

    /// <inheritdoc />
    public override async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, 
        CancellationToken? cancellationToken = null)
    {
        try
        {
            // Stops any running loop before starting a new one, so repeated calls never leave two
            // polling tasks alive.
            await StopListeningAsync().ConfigureAwait(false);
            _runningCompletion = new TaskCompletionSource<bool>();

            _logger.Debug($"Starting geolocation updater for minimum distance {minimumDistance} and minimum time {minimumTime}");
            // minimumTime is used as the per-request timeout of each poll, not as a polling
            // interval.
            StartListening(minimumTime, GetAccuracy(minimumDistance));
            // Completes once the loop has obtained permission and loaded the last known fix. It
            // rethrows if permission is denied or setup fails, which the catch logs and
            // propagates.
            await _runningCompletion.Task.ConfigureAwait(false);
            _runningCompletion = null;
            IsListening = true;
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message, ex);
            IsListening = false;
            throw;
        }
    }


    /// <inheritdoc />
    public override async Task<bool> StopListeningAsync()
    {
        try
        {
            // Cancelling also ends the loop's Task.Delay, which lets the loop reach its finally
            // block, where the flags and the token source are reset.
            _listeningCancelationTokenSource?.Cancel();
            if(_listeningTask != null)
                await _listeningTask.ConfigureAwait(false);
            return true;
        }
        catch
        {
            // Awaiting a loop that ended by cancellation or fault throws. In that case the stop
            // counts as successful only if the loop is no longer running.
            return !IsRunning;
        }
        finally
        {
            _listeningTask = null;
            IsListening = false;
        }
    }

    private void StartListening(TimeSpan timeout, GeolocationAccuracy accuracy)
    {
        _listeningCancelationTokenSource = new CancellationTokenSource();
        _listeningTask = Task.Run(async () =>
        {
            try
            {
                var token = _listeningCancelationTokenSource.Token;
                var request = new GeolocationRequest(accuracy, timeout);
                try
                {
                    // A Denied status aborts startup; the exception reaches StartListeningAsync
                    // through the completion source.
                    var permissionStatus = await _permissions.RequestLocationPermission(GeoLocatorPermission.Location, token).ConfigureAwait(false);
                    if (permissionStatus == GeoLocatorPermission.Denied)
                        throw new PermissionException("Permission not granted to access location");
                    var result = await Geolocation.GetLastKnownLocationAsync().ConfigureAwait(false);
                    if (result != null)
                        UpdateLastReceivedPosition(ToPosition(result));
                }
                catch (Exception ex)
                {
                    // Startup failure ends the task here, and the finally block still runs to
                    // dispose the token source and clear the flags.
                    _runningCompletion?.TrySetException(ex);
                    return;
                }

                // Startup has succeeded at this point, so StartListeningAsync is released with
                // true before polling begins.
                IsRunning = true;
                _runningCompletion.TrySetResult(true);

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        _logger.Debug("Requesting location automatically");

                        var result = await MainThread.InvokeOnMainThreadAsync(() =>
                                Geolocation.GetLocationAsync(request, token))
                            .ConfigureAwait(false);

                        if (result != null)
                        {
                            UpdateLastReceivedPosition(ToPosition(result));
                            _logger.Debug($"Recieved position {LastReceivedPosition}");
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        _logger.Warn("GetLocationAsync aborted");
                    }

                    // If cancellation arrives during this delay, it throws out of the loop into
                    // the outer catch, which logs the exit as an error.
                    await Task.Delay(200, token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("GeoLocator listener exited abruptly", ex);
                _runningCompletion?.TrySetException(ex);
            }
            finally
            {
                _listeningCancelationTokenSource.Dispose();
                _listeningCancelationTokenSource = null;
                _logger.Debug("Stopped listening to geolocation position changes");
                // TrySetCanceled has no effect if the completion source is already completed, so
                // this only matters when the loop ends before startup signalled.
                _runningCompletion?.TrySetCanceled();
                IsRunning = false;
                IsListening = false;
            }
        }, _listeningCancelationTokenSource.Token);
    }

    private void UpdateLastReceivedPosition(GnssPosition position)
    {
        // Null positions are dropped, so subscribers to PositionChanged never receive a null fix
        // from this class.
        if (position is not null)
            SetCurrentPosition(position);
    }
}
