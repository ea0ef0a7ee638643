/*
 * Compass contract. Start takes an update rate and an optional low-pass filter that is on by
 * default, and Stop ends the readings. Between these calls, new readings are raised through
 * ReadingChanged, and LastReceivedReading keeps the latest one.
 */
using System;

namespace Galsanex.Ioc;

public enum CompassUpdateRate
{
    /// <summary>
    /// Default is 0, so an unassigned rate reads as Default.
    /// </summary>
    Default,
    UI,
    Game,
    Fastest,
}

public interface ICompass
{
    bool IsMonitoring { get; }
    bool IsSupported { get; }

    CompassReadingData LastReceivedReading { get; }

    void Start(CompassUpdateRate rate, bool applyLowPassFilter = true);
    void Stop();

    public event EventHandler<CompassReadingChangedEventArgs> ReadingChanged;
}
