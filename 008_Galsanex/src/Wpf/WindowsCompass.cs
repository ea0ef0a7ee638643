/*
 * Adapts the Windows compass sensor to the app's ICompass interface. The constructor takes the
 * device's default sensor and remembers its report interval; with no sensor, IsSupported is false.
 * Start maps the requested rate to a report interval and subscribes to the sensor's reading event,
 * restarting when called again with a different rate. Stop unsubscribes. Each reading is converted
 * to a CompassReadingData and kept as LastReceivedReading. It is then raised through
 * ReadingChanged, queued to the UI thread for the UI and Default rates and raised directly from
 * the sensor callback otherwise.
 */
#nullable enable

using System;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.Ioc;

namespace Galsanex.Wpf;

/// <inheritdoc />
public class WindowsCompass : ICompass
{
    internal const uint FastestInterval = 8;  // Intervals requested less than 8 milliseconds are changed by the Compass class to 8 milliseconds.
    internal const uint GameInterval = 22;    // 45 hz = 22 ms for refresh. See https://stackoverflow.com/a/16915932
    internal const uint NormalInterval = 33;  // 30 hz = 33 ms for refresh. See https://stackoverflow.com/a/16915932

    /// <summary>
    /// Null when the device has no compass or the lookup threw. Start and Stop dereference it with
    /// !, so they require a supported device.
    /// </summary>
    private readonly Windows.Devices.Sensors.Compass? _compass;
    private readonly uint _initialReportInterval;
    /// <summary>
    /// Rate of the current or most recent monitoring session; Stop leaves it unchanged.
    /// </summary>
    private CompassUpdateRate _monitoringRate;

    public WindowsCompass(IApplication app, ILogger logger)
    {
        App = app;
        Logger = logger;

        try
        {
            // GetDefault returns null when no compass is present, which leaves the instance
            // unsupported rather than failing.
            _compass = Windows.Devices.Sensors.Compass.GetDefault();

            if (_compass is null)
            {
                logger.LogWarning("No compass found on device");
                return;
            }

            // The driver's own default interval, reused by the Default rate. If it is zero,
            // Default falls back to NormalInterval.
            _initialReportInterval = _compass.ReportInterval;
        }
        catch (Exception ex)
        {
            // A failed lookup is only logged. _compass stays null, so construction still succeeds
            // and IsSupported reports false.
            logger.LogError(ex, "Failed to create compass");
        }
    }

    public IApplication App { get; }

    public ILogger Logger { get; }

    /// <inheritdoc />
    public void Start(CompassUpdateRate rate, bool applyLowPassFilter = true)
    {
        if (IsMonitoring)
        {
            if (_monitoringRate != rate)
            {
                Logger.LogInformation($"Updating monitoring rate from {_monitoringRate} to {rate}");
                // A different rate unsubscribes first and then continues to restart with the new
                // interval. The same rate does nothing beyond the warning.
                Stop();
            }
            else
            {
                Logger.LogWarning("Compass was already started monitoring previously.");
                return;
            }
        }

        Logger.LogDebug("Starting to monitor compass");

        IsMonitoring = true;
        _monitoringRate = rate;

        switch (rate)
        {
            case CompassUpdateRate.Default:
                _compass!.ReportInterval = _initialReportInterval > 0 ? _initialReportInterval : NormalInterval;
                break;
            case CompassUpdateRate.UI:
                _compass!.ReportInterval = NormalInterval;
                break;
            case CompassUpdateRate.Game:
                _compass!.ReportInterval = GameInterval;
                break;
            case CompassUpdateRate.Fastest:
                // The hardware minimum wins when it is above 8 ms: a minimum of 16 gives 16, and a
                // minimum of 4 gives 8.
                _compass!.ReportInterval = Math.Max(FastestInterval, _compass!.MinimumReportInterval);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(rate), rate, null);
        }

        // Subscribing only after any earlier handler was removed by Stop keeps a rate change from
        // attaching the handler twice.
        _compass!.ReadingChanged += OnCompassReadingChanged;
    }

    private void OnCompassReadingChanged(Windows.Devices.Sensors.Compass sender, Windows.Devices.Sensors.CompassReadingChangedEventArgs args)
    {
        var readingArgs = new CompassReadingChangedEventArgs(
            new CompassReadingData(
                args.Reading.HeadingMagneticNorth, ToAccuracy(args.Reading.HeadingAccuracy),
                new Dictionary<string, object>(), args.Reading.Timestamp,
                args.Reading.HeadingTrueNorth));

        // Logs only when accuracy changes. Approximate followed by High logs once, and further
        // High readings stay silent.
        if (readingArgs.Reading.Accuracy != LastReceivedReading.Accuracy)
        {
            Logger.LogInformation($"Compass reading: mN: {args.Reading.HeadingMagneticNorth} tN: {args.Reading.HeadingTrueNorth} {args.Reading.Timestamp:HH:mm:ss.fff} accuracy {args.Reading.HeadingAccuracy}");
        }

        // Stored before the event is raised, so handlers and the next accuracy comparison see this
        // reading.
        LastReceivedReading = readingArgs.Reading;

        // Depending on the fastest rate, catch up with the UI
        if (_monitoringRate == CompassUpdateRate.UI || _monitoringRate == CompassUpdateRate.Default)
        {
            // UI and Default rates hand the event to the UI thread through BeginInvokeOnUI, so
            // subscribers can touch UI state. Game and Fastest raise it immediately, without
            // waiting on the UI queue.
            App.BeginInvokeOnUI(() =>
            {
                ReadingChanged?.Invoke(this, readingArgs);
            });
        }
        else
        {
            ReadingChanged?.Invoke(this, readingArgs);
        }
    }

    /// <summary>
    /// Maps each of the four sensor accuracies one-to-one; any other value throws inside the
    /// reading handler.
    /// </summary>
    private SensorReadingAccuracy ToAccuracy(Windows.Devices.Sensors.MagnetometerAccuracy accuracy) => accuracy switch
    {
        Windows.Devices.Sensors.MagnetometerAccuracy.Unknown => SensorReadingAccuracy.Unknown,
        Windows.Devices.Sensors.MagnetometerAccuracy.Unreliable => SensorReadingAccuracy.Unreliable,
        Windows.Devices.Sensors.MagnetometerAccuracy.Approximate => SensorReadingAccuracy.Approximate,
        Windows.Devices.Sensors.MagnetometerAccuracy.High => SensorReadingAccuracy.High,
        _ => throw new ArgumentOutOfRangeException(nameof(accuracy), accuracy, null)
    };

    /// <inheritdoc />
    public void Stop()
    {
        if (!IsMonitoring)
        {
            Logger.LogDebug("Compass was not being monitored");
            return;
        }

        // Removing the handler is what stops events; the sensor keeps the ReportInterval that
        // Start set.
        _compass!.ReadingChanged -= OnCompassReadingChanged;
        IsMonitoring = false;
    }

    /// <inheritdoc />
    public bool IsMonitoring { get; private set; }

    /// <inheritdoc />
    public bool IsSupported => _compass is not null;

    /// <inheritdoc />
    public CompassReadingData LastReceivedReading { get; private set; }

    /// <inheritdoc />
    public event EventHandler<CompassReadingChangedEventArgs>? ReadingChanged;
}
