/*
 * Enable opens the platform port under _stateLock and starts ReadLoop on the thread pool, bound to
 * that exact port instance. Disable closes the port under the same lock, clears _port and
 * _readTask, and waits for the loop to end before raising Disabled. The loop tells an intended
 * close from a failure by checking whether _port still refers to its own port. On a failure it
 * clears the shared state itself, logs, closes the port and raises Disabled with the error flag
 * set. _port and _readTask are shared between callers and the loop, and they change only under the
 * lock.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.IO.Ports;
using LorroMex.Logging;

namespace LorroMex.Windows.IO
{
    /// <summary>
    /// An <see cref="ISerialPort"/> over the platform serial port (System.IO.Ports). While open, a
    /// read loop hands every chunk read to the data receiver.
    /// </summary>
    public sealed class NativeSerialPort : ISerialPort
    {
        /// <summary>
        /// Largest chunk handed to the receiver in one ReceiveData call.
        /// </summary>
        private const int ReadBufferSize = 4096;

        private readonly ILogger _logger;
        private readonly object _stateLock = new object();
        private System.IO.Ports.SerialPort _port;
        private Task _readTask;

        public NativeSerialPort(ILogger logger)
        {
            _logger = logger;
        }

        public string PortName { get; set; }

        public int BaudRate { get; set; } = 9600;

        public bool IsOpen => _port?.IsOpen == true;

        public bool CDHolding => _port?.IsOpen == true && _port.CDHolding;

        public bool BreakState => _port?.IsOpen == true && _port.BreakState;

        public event EventHandler<SerialPortChangedEventArgs> PortChanged;

        public Task Enable(ISerialDataReceiver dataReceiver)
        {
            lock (_stateLock)
            {
                if (IsOpen)
                {
                    throw new InvalidOperationException("Port is already open.");
                }

                // With an infinite timeout, Read blocks until bytes arrive or the port is closed,
                // so the loop never wakes up empty-handed.
                var port = new System.IO.Ports.SerialPort(PortName, BaudRate)
                {
                    Encoding = Encoding.ASCII,
                    ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout,
                };
                port.Open();
                _port = port;
                // The port is captured as a local so the loop can later compare it against _port
                // and know whether it was replaced or cleared.
                _readTask = Task.Run(() => ReadLoop(port, dataReceiver));
            }

            // Raised after the lock is released, so handlers never run while the lock is held.
            PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.Enabled, false));
            return Task.CompletedTask;
        }

        public async Task Disable()
        {
            Task readTask;
            lock (_stateLock)
            {
                // Disable on a port that is not open does nothing and raises no event.
                if (_port == null)
                {
                    return;
                }

                // Closing the port ends the blocking read of the loop.
                _port.Close();
                _port = null;
                // The task is taken under the lock but awaited outside it, because C# forbids
                // await inside a lock.
                readTask = _readTask;
                _readTask = null;
            }

            if (readTask != null)
            {
                // Once this wait returns, the loop has exited, so no more ReceiveData calls come
                // from it.
                await readTask.ConfigureAwait(false);
            }

            PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.Disabled, false));
        }

        public Task Write(byte[] data)
        {
            // Reading _port once into a local stops a concurrent Disable from nulling it between
            // the check and the write.
            var port = _port ?? throw new InvalidOperationException("Port is not open.");
            return port.BaseStream.WriteAsync(data, 0, data.Length);
        }

        /// <summary>
        /// ASCII encoding replaces any non-ASCII character with '?'.
        /// </summary>
        public Task Write(string text) => Write(Encoding.ASCII.GetBytes(text));

        public void Dispose()
        {
            // Blocks the calling thread until the asynchronous disable has finished.
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public async ValueTask DisposeAsync()
        {
            await Disable().ConfigureAwait(false);
        }

        private void ReadLoop(System.IO.Ports.SerialPort port, ISerialDataReceiver dataReceiver)
        {
            var buffer = new byte[ReadBufferSize];
            while (true)
            {
                int count;
                try
                {
                    count = port.BaseStream.Read(buffer, 0, buffer.Length);
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException || e is OperationCanceledException)
                {
                    // The check runs under the lock so it cannot interleave with Disable swapping
                    // _port.
                    lock (_stateLock)
                    {
                        // Closed by Disable: a normal end.
                        if (!ReferenceEquals(_port, port))
                        {
                            return;
                        }

                        // Clearing the state here makes a later Disable return at once and lets
                        // Enable open the port again.
                        _port = null;
                        _readTask = null;
                    }

                    _logger?.Warn($"Serial port {PortName} failed", e);
                    try
                    {
                        // Errors from closing a port that has already failed are ignored.
                        port.Close();
                    }
                    catch (IOException)
                    {
                    }

                    PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.Disabled, true));
                    return;
                }

                // A read of zero bytes is skipped and the loop reads again.
                if (count > 0)
                {
                    // The span points into the reused buffer, so it is valid only during this
                    // call; the next read overwrites it.
                    dataReceiver?.ReceiveData(buffer.AsSpan(0, count));
                }
            }
        }
    }
}
