using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices;

namespace GARRINIX.Nmea
{
    #region EventArgs

    /// <summary>
    /// Carries one batch of receiver output: parsed sentences, raw bytes, or a GNSS device event.
    /// It owns any memory owner it was built from and releases it on Dispose.
    /// </summary>
    public sealed class NmeaEventArgs : EventArgs, IDisposable
    {
        private readonly GnssDataReceivedEventArgs _rawGnssData;

        /// <summary>
        /// Set only by the memory-owner constructor. Once it is disposed, RawData must no longer be
        /// read.
        /// </summary>
        private readonly IMemoryOwner<byte> _rawData;

        /// <summary>
        /// Initializes an EventArgs object with a single NMEA string, which is
        /// left out of the collection when it is null
        /// </summary>
        /// <param name="nmeaString"></param>
        public NmeaEventArgs(
            RawNmeaString nmeaString,
            DateTime? timestamp = default,
            DateTime? localReceiveTime = default)
        {
            TimeStamp = timestamp;
            List<RawNmeaString> nmeaStrings = new List<RawNmeaString>();
            LocalReceiveTime = localReceiveTime;
            // A null sentence gives an empty list instead of a list holding null, which is what
            // Empty relies on.
            if (nmeaString != null)
            {
                nmeaStrings.Add(nmeaString);
            }
            NmeaStrings = nmeaStrings;
            RawData = Memory<byte>.Empty;
        }

        /// <summary>
        /// Initializes an EventArgs object with a memory block of data to track
        /// </summary>
        /// <param name="rawData"></param>
        public NmeaEventArgs(IMemoryOwner<byte> rawData, string message = null, DateTime? timestamp = default, DateTime? localReceiveTime = default)
        {
            Message = message;
            _rawData = rawData;
            TimeStamp = timestamp;
            LocalReceiveTime = localReceiveTime;
            NmeaStrings = Array.Empty<RawNmeaString>();
            // rawData is dereferenced here, so a null owner throws NullReferenceException rather
            // than ArgumentNullException.
            RawData = rawData.Memory;
        }

        /// <summary>
        /// Build a NmeaEventArgs structure that tracks GNSS events and the raw data sent to the application.
        /// This also has the ability to set internal spans to track this raw data.
        /// </summary>
        /// <param name="rawData"></param>
        public NmeaEventArgs(GnssDataReceivedEventArgs rawData)
        {
            // This constructor leaves NmeaStrings and both timestamps unset, so NmeaStrings is
            // null for device-data events.
            _rawGnssData = rawData ?? throw new ArgumentNullException(nameof(rawData));
            RawData = rawData.Data;
        }

        /// <summary>
        /// Initializes an EventArgs object using a timestamp and a collection of NMEA strings
        /// </summary>
        /// <param name="nmeaStrings"></param>
        public NmeaEventArgs(
            DateTime? timeStamp,
            IEnumerable<RawNmeaString> nmeaStrings,
            DateTime? localReceiveTime = default)
        {
            TimeStamp = timeStamp;
            // The sequence is copied with ToList, so later changes to the source do not reach
            // subscribers.
            NmeaStrings = nmeaStrings == null
                ? Array.Empty<RawNmeaString>()
                : nmeaStrings.ToList();
            LocalReceiveTime = localReceiveTime;
            RawData = Memory<byte>.Empty;
        }

        /// <summary>
        ///  Empty NmeaEventArgs
        /// </summary>
        /// <remarks>
        ///  Please use the NmeaEventArgs.Empty static property when you
        ///  need an empty NmeaEventArgs.
        /// </remarks>
        public static NmeaEventArgs Empty =>
            new NmeaEventArgs((RawNmeaString)null, default, default);

        /// <summary>
        /// The timestamp from when the data was originated by the source.
        /// </summary>
        public DateTime? TimeStamp { get; }

        /// <summary>
        /// The collection of NMEA strings processed since the last event.
        /// </summary>
        public IReadOnlyList<RawNmeaString> NmeaStrings { get; }

        /// <summary>
        /// The message received by an event handler.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The timestamp from when the data was received locally.
        /// </summary>
        public DateTime? LocalReceiveTime { get; }

        /// <summary>
        /// The raw data received in the most recent event.
        /// </summary>
        public Memory<byte> RawData { get; }

        /// <summary>
        /// Clean up the NmeaEventObject before release
        /// </summary>
        public void Dispose()
        {
            // Either field may be null depending on the constructor, and calling Dispose twice
            // forwards to the owners each time.
            _rawData?.Dispose();
            _rawGnssData?.Dispose();
        }
    }

    public class NmeaGgaStringEventArgs : EventArgs
    {
        public NmeaGgaStringEventArgs(
            NmeaStringGga ggaString,
            DateTime? localReceiveTime)
        {
            GgaString = ggaString;
            LocalReceiveTime = localReceiveTime;
        }

        public DateTime? LocalReceiveTime { get; }
        public NmeaStringGga GgaString { get; }
    }

    public class BatteryInfoReceivedEventArgs : EventArgs
    {
        public BatteryInfoReceivedEventArgs(
            BatteryInfo batteryInfo)
        {
            BatteryInfo = batteryInfo;
        }

        public BatteryInfo BatteryInfo { get; }
    }

    /// <summary>
    /// Carries a parsed RD1 diagnostic sentence to subscribers.
    /// </summary>
    public class AtlasDiagnosticInfoRecievedEventArgs : EventArgs
    {
        public AtlasDiagnosticInfoRecievedEventArgs(NmeaStringJascD1 nmeaStringJascD1)
        {
            NmeaStringJascD1 = nmeaStringJascD1;
        }

        public NmeaStringJascD1 NmeaStringJascD1 { get; }
    }
    #endregion
}
