/*
 * Wraps a block of received GNSS bytes from a pooled memory owner, plus the time since receipt,
 * and shares that block among several event-args instances by reference counting. Create makes the
 * owning instance, and each Borrow makes another view over the same inner data that holds its own
 * reference. The memory owner is released only after the owner and every borrower have been
 * disposed. After that, Data throws ObjectDisposedException, and so does a new Borrow.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Text;

namespace GARRINIX.Devices
{
    public class GnssDataReceivedEventArgs : EventArgs, IDisposable
    {
        private readonly IDisposable _borrowedDisposable;
        private readonly InnerArgs _innerArgs;
        private readonly bool _ownsArgs;
        private string? _nmea;

        private GnssDataReceivedEventArgs(InnerArgs innerArgs, bool ownsArgs = false)
        {
            _innerArgs = innerArgs ?? throw new ArgumentNullException(nameof(innerArgs));
            _borrowedDisposable = _innerArgs.GetDisposable();
            _ownsArgs = ownsArgs;
        }

        public string? AsciiData
        {
            get
            {
                // The decoded string is cached, so once it has been read it stays available even
                // after disposal, when Data itself would throw.
                if (_nmea != null) return _nmea;

                if (!Data.IsEmpty && Data.Length > 0)
                {
                    _nmea = Encoding.UTF8.GetString(Data.ToArray(), 0, Data.Length);
                    return _nmea;
                }

                return null;
            }
        }

        public Memory<byte> Data => _innerArgs.Data;

        /// <summary>
        /// Recomputed on each read from the current clock, e.g. read 2 s after receipt with a 0.5 s
        /// offset, elapsed is 2.5 s, so it returns now minus 2.5 s.
        /// </summary>
        public DateTime ReceiveTime => DateTime.UtcNow.Subtract(ReceiveTimeElapsed);

        public TimeSpan ReceiveTimeElapsed => _innerArgs.ReceiveTimeElapsed;

        /// <summary>
        /// Every instance releases its own reference, but only the owner also releases the primary
        /// reference, which lets the memory go once no borrower remains.
        /// </summary>
        public void Dispose()
        {
            _borrowedDisposable.Dispose();

            if (_ownsArgs)
            {
                _innerArgs.Dispose();
            }
        }

        public static GnssDataReceivedEventArgs Create(IMemoryOwner<byte> memory, int length, TimeSpan? receiveTimeOffset = default)
        {
            var innerArgs = new InnerArgs(memory, length, receiveTimeOffset);
            return new GnssDataReceivedEventArgs(innerArgs, true);
        }

        public GnssDataReceivedEventArgs Borrow()
        {
            return new(_innerArgs);
        }

        private sealed class InnerArgs : IDisposable
        {
            private readonly RefCountDisposable _disposable;
            private readonly Stopwatch _receiveStopwatch = Stopwatch.StartNew();
            private readonly TimeSpan? _receiveTimeOffset;

            private readonly Memory<byte> _data;
            private bool _disposed;

            public InnerArgs(IMemoryOwner<byte> data, int length, TimeSpan? receiveTimeOffset = default)
            {
                // Only the first length bytes are exposed; a length beyond the buffer makes Slice
                // throw ArgumentOutOfRangeException.
                _data = data.Memory.Slice(0, length);

                _receiveTimeOffset = receiveTimeOffset;
                // This callback runs only when the primary and all references from GetDisposable
                // are disposed; it marks the data disposed and returns the memory owner.
                _disposable = new RefCountDisposable(Disposable.Create(() =>
                {
                    _disposed = true;
                    data.Dispose();
                }));
            }

            private void ThrowIfDisposed()
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(GnssDataReceivedEventArgs),
                        "The data has been disposed");
            }

            public Memory<byte> Data
            {
                get
                {
                    ThrowIfDisposed();
                    return _data;
                }
            }

            public TimeSpan ReceiveTimeElapsed
            {
                get
                {
                    // The stopwatch starts when this object is built, and the optional offset is
                    // added to its reading.
                    if (_receiveTimeOffset.HasValue) return _receiveStopwatch.Elapsed.Add(_receiveTimeOffset.Value);

                    return _receiveStopwatch.Elapsed;
                }
            }

            public void Dispose()
            {
                _disposable?.Dispose();
            }

            public IDisposable GetDisposable()
            {
                ThrowIfDisposed();

                return _disposable.GetDisposable();
            }
        }
    }
}
