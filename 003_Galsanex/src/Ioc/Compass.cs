using System;
using System.Collections.Generic;

namespace Galsanex.Ioc
{
    public class CompassReadingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the reading by value, so later changes by the sensor never alter an already
        /// raised event.
        /// </summary>
        public CompassReadingChangedEventArgs(CompassReadingData reading) =>
            Reading = reading;

        /// <summary>
        /// Gets the updated sensor's reading data. This does include the reading type.
        /// </summary>
        public CompassReadingData Reading { get; }
    }

    /// <summary>
    /// Properties have no setters; values are supplied through the constructor. A default instance
    /// holds heading 0, no true-north value, and a null Data.
    /// </summary>
    public readonly struct CompassReadingData
    {
        public CompassReadingData(double headingMagneticNorth, SensorReadingAccuracy accuracy,
            IReadOnlyDictionary<string, object> data = null, DateTimeOffset? timestamp = null, double? headingTrueNorth = null)
        {
            HeadingMagneticNorth = headingMagneticNorth;
            HeadingTrueNorth = headingTrueNorth;
            Accuracy = accuracy;
            Timestamp = timestamp ?? DateTimeOffset.UtcNow;
            Data = data ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Gets a value representing the heading in degrees according to the magnetic north reference frame.
        /// </summary>
        public double HeadingMagneticNorth { get; }

        /// <summary>
        /// Gets a value rerpesenting the heading in degrees according to the true north reference frame.
        /// </summary>
        public double? HeadingTrueNorth { get; }

        /// <summary>
        /// Gets a value containing the accurrency of the sensor reading.
        /// </summary>
        public SensorReadingAccuracy Accuracy { get; }

        /// <summary>
        /// Gets a value containing the timestamp in UTC of when the reading occurred.
        /// </summary>
        public DateTimeOffset Timestamp { get; }

        /// <summary>
        /// Gets the raw reading data, this data will vary between platforms.
        /// </summary>
        public IReadOnlyDictionary<string, object> Data { get; }
    }
}
