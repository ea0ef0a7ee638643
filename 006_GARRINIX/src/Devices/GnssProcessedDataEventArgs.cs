/*
 * Event arguments for a processed GNSS message in one of three forms: a parsed NMEA event, a plain
 * text message, or a message with a binary payload from a pooled memory owner. Message prefers the
 * NMEA event's text over the stored string. Dispose releases only the binary buffer.
 */
using System;
using System.Buffers;
using GARRINIX.Nmea;

namespace GARRINIX.Devices
{
    public sealed class GnssProcessedDataEventArgs : EventArgs, IDisposable
    {
        private readonly string? _message;
        private readonly IMemoryOwner<byte>? _binaryData;

        public GnssProcessedDataEventArgs(NmeaEventArgs? nmeaEventArgs)
        {
            NmeaEventArgs = nmeaEventArgs;
            IsNmea = true;

            // With a null argument IsNmea is still true, but Timestamp and Message stay null.
            if (nmeaEventArgs != null)
            {
                Timestamp = nmeaEventArgs.LocalReceiveTime;
            }
        }

        public GnssProcessedDataEventArgs(string message)
        {
            _message = message;
            IsBinary = false;
        }

        public GnssProcessedDataEventArgs(string message, IMemoryOwner<byte> binaryData, int dataLength,
            bool? isBinary = default, DateTime? receiveTime = default)
        {
            _message = message;
            _binaryData = binaryData;
            IsBinary = isBinary;
            Timestamp = receiveTime;
            // Data covers only the first dataLength bytes of the owner's memory, which Dispose
            // releases.
            Data = binaryData.Memory.Slice(0, dataLength);
        }
        
        public NmeaEventArgs? NmeaEventArgs { get; }

        public bool IsNmea { get; }

        public DateTime? Timestamp { get; }

        public string? Message => NmeaEventArgs?.Message ?? _message;

        public Memory<byte> Data { get; }

        public bool? IsBinary { get; }

        public void Dispose()
        {
            _binaryData?.Dispose();
        }
    }
}
