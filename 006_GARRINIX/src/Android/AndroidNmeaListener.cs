/*
 * Turns the device's built-in GPS into a geo-locator by passing Android's raw NMEA sentences
 * through an NMEA processor and publishing each decoded position. A private Handler bound to the
 * main looper receives both NMEA messages and ordinary GPS location updates. The sentences go to
 * the processor, while the latest Location is kept only so its accuracy can be copied onto
 * positions that lack one. StartListeningAsync registers the handler with the LocationManager, and
 * StopListeningAsync or disposal unregisters it. The processor's GnssPositionReceived event drives
 * SetCurrentPosition.
 */
using System;
using System.Buffers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Locations;
using Android.OS;
using LorroMex;
using LorroMex.Logging;
using LorroMex.Threading;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using GARRINIX.Test;
using SELVEREN.Platform.Android.Core.Utilities;
using Location = Android.Locations.Location;
using Looper = Android.OS.Looper;

namespace GARRINIX.Android;

public sealed class AndroidNmeaListener : GeoLocatorBase, INmeaGeoLocator, IPortInfoGeoLocator
{
    [UsedImplicitly] public const string Name = "Internal GPS";

    private readonly LocationManager _locationManager;
    private readonly NmeaHandler _nmeaHandler;

    /// <summary>
    /// Built from the static GetPortInfo so it exists before the constructor body runs.
    /// </summary>
    public SerialPortInfo PortInfo { get; } = GetPortInfo();

    public AndroidNmeaListener(LocationManager locationManager, ILogger logger)
    {
        Logger = logger;
        NmeaProcessor = new NmeaProcessor(logger);
        // Subscribed before any listener is registered, so every decoded position is forwarded
        // through OnGnssPositionReceived.
        NmeaProcessor.GnssPositionReceived += OnGnssPositionReceived;
        _locationManager = locationManager;
        // The handler runs on the main looper, so NMEA and location callbacks arrive on the main
        // thread.
        _nmeaHandler = new NmeaHandler(this, Looper.MainLooper);
    }

    public ILogger Logger { get; }

    /// <summary>
    /// Only managed disposal unregisters the handler; a call with disposing false does nothing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        _locationManager.RemoveNmeaListener(_nmeaHandler);
        _locationManager.RemoveUpdates(_nmeaHandler);
        _nmeaHandler.Dispose();
    }

    protected override ValueTask DisposeAsyncInternal()
    {
        _locationManager.RemoveNmeaListener(_nmeaHandler);
        _locationManager.RemoveUpdates(_nmeaHandler);
        _nmeaHandler.Dispose();
        return base.DisposeAsyncInternal();
    }

    public override string ProviderName { get; } = Name;

    public override Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null)
    {
        // Returns the processor's latest position at once without waiting for a fresh fix; timeout
        // and token are not consulted.
        return Task.FromResult(NmeaProcessor.Position);
    }

    public override async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken = null)
    {
        // A repeated start reports success without registering the handler a second time.
        if (IsListening)
        {
            return true;
        }

        // The interval is passed in whole milliseconds and the distance as a float; for example,
        // 1.5 s becomes 1500 ms.
        _locationManager.RequestLocationUpdates(LocationManager.GpsProvider, Convert.ToInt64(minimumTime.TotalMilliseconds), Convert.ToSingle(minimumDistance), _nmeaHandler, Looper.MainLooper);
        // The handler is passed as both listener and Handler, so NMEA callbacks are delivered on
        // its looper.
        _locationManager.AddNmeaListener(_nmeaHandler, _nmeaHandler);
        IsListening = true;

        var taskSource = new TaskCompletionSource<bool>();
        // The registration lives until the method returns, so cancelling the token ends the wait
        // early by cancelling the task.
        using var _ = (cancellationToken ?? CancellationToken.None).Register(() => taskSource.TrySetCanceled());
        void OnPositionChanged(object? sender, GnssPositionReceivedEventArgs args)
        {
            taskSource.TrySetResult(true);
        }

        // Wait for up to twice the configured timeout before taking no for an answer.
        PositionChanged += OnPositionChanged;
        try
        {
            // Example: a minimumTime of 2 s lets the first position take up to 4 s. Cancellation
            // and timeout are both swallowed, so once registration has happened the method returns
            // true whether or not a position arrived.
            await taskSource.Task.WithTimeout(minimumTime * 2).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // ignored
        }
        catch (TimeoutException)
        {
            Logger.Warn("Timeout awaiting first position");
        }
        // Detached after the wait so later positions no longer reach the finished task source.
        PositionChanged -= OnPositionChanged;

        return true;
    }

    public override Task<bool> StopListeningAsync()
    {
        if (!IsListening)
        {
            return Task.FromResult(true);
        }

        _locationManager.RemoveNmeaListener(_nmeaHandler);
        _locationManager.RemoveUpdates(_nmeaHandler);
        IsListening = false;

        return Task.FromResult(true);
    }

    public INmeaProcessor NmeaProcessor { get; }
    IGnssDataProvider INmeaGeoLocator.DataProvider { get; }

    public static SerialPortInfo GetPortInfo() =>
        new ()
        {
            DisplayName = Name,
            IsBluetoothSerial = false,
            DeviceId = nameof(AndroidNmeaListener),
            PortName = nameof(AndroidNmeaListener),
        };

    private void OnGnssPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
    {
        Location? lastLocation = _nmeaHandler.LastLocation;
        // Accuracy is borrowed from Android only when the decoded position has no horizontal error
        // of its own and the last Location carries one; otherwise the position is forwarded
        // unchanged.
        if (e.Position is not null
            && e.Position.Accuracy?.EstimatedHorizontalError is null
            && lastLocation is { HasAccuracy: true })
        {
            // Creates an empty accuracy record when the sentence supplied none, so both error
            // fields can be filled.
            e.Position.Accuracy ??= new GnssPositionAccuracy(null, null, null);
            e.Position.Accuracy.EstimatedHorizontalError = lastLocation.Accuracy;
            e.Position.Accuracy.EstimatedVerticalError = lastLocation.VerticalAccuracyMeters;
            e.Position.PositionProviderName = ProviderName;
            e.Position.PositionSourceType = PositionSourceType.IntegratedSystem;
            e.Position.PositionProviderName ??= ProviderName;
        }

        SetCurrentPosition(e);
    }

    private sealed class NmeaHandler : Handler, IOnNmeaMessageListener, ILocationListener
    {
        public NmeaHandler(AndroidNmeaListener nmeaListener, Looper looper) : base(looper)
        {
            NmeaListener = nmeaListener;
        }

        /// <summary>
        /// Overwritten on every GPS location update and read by OnGnssPositionReceived to supply
        /// accuracy; it is null before the first fix.
        /// </summary>
        public Location? LastLocation { get; private set; }

        public ILogger Logger => NmeaListener.Logger;
        public AndroidNmeaListener NmeaListener { get; }

        public void OnLocationChanged(Location location)
        {
            LastLocation = location;
        }

        public void OnProviderDisabled(string provider)
        {
            Logger.Debug($"Disabled Location provider {provider}");
        }

        public void OnProviderEnabled(string provider)
        {
            Logger.Debug($"Enabled Location provider {provider}");
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
            Logger.Debug($"Location provider {provider} status: {status}");
        }

        public void OnNmeaMessage(string message, long timestamp)
        {
            // The timestamp is in milliseconds since the Unix epoch; a message stamped 250 ms
            // before now gives an age of 250 ms.
            TimeSpan age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(timestamp);

            // ASCII writes one byte per character, so message.Length bytes are enough, even though
            // the pool may hand back a larger buffer.
            IMemoryOwner<byte> buffer = MemoryPool<byte>.Shared.Rent(message.Length);
            Encoding.ASCII.GetBytes(message, buffer.Memory.Span);
            // The length is passed separately because the rented buffer can be longer than the
            // message; the args are disposed as soon as ProcessRawNmeaData returns.
            using var data = GnssDataReceivedEventArgs.Create(buffer, message.Length, age);
            NmeaListener.NmeaProcessor.ProcessRawNmeaData(data);
        }
    }
}
