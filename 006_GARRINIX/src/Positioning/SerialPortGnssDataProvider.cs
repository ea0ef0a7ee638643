/*
 * Wraps an ISerialPort and passes itself to the port as the data receiver on Enable, so every
 * chunk the port reads comes back through ReceiveData and is raised as DataReceived. The port's
 * PortChanged event is handled here to keep IsEnabled in step with the port and to turn an error
 * close into Error before the event is forwarded. Enable opens the port and then, if PulseEnabled
 * is set, starts a carrier-detect poll. Disable cancels that poll before closing the port. Dispose
 * removes the PortChanged handler and disposes the port.
 */
using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Devices;
using LorroMex.IO.Ports;
using LorroMex.Logging;
using LorroMex.Windows.IO;

namespace GARRINIX.Positioning
{
    /// <summary>
    /// Reads a receiver's data from a serial port and writes its commands to it. With
    /// PulseEnabled, a rise of the port's carrier-detect line (the receiver's pulse per second)
    /// raises PulseReceived.
    /// </summary>
    public class SerialPortGnssDataProvider : ISerialGnssDataProvider, ISerialDataReceiver
    {
        /// <summary>
        /// The rates a port is probed at, slowest first.
        /// </summary>
        public static readonly int[] BaudRates = { 4800, 9600, 19200, 38400, 57600, 115200 };

        /// <summary>
        /// Carrier detect is polled at this interval, so a rise is noticed up to about one interval
        /// after it happens.
        /// </summary>
        private static readonly TimeSpan PulsePollInterval = TimeSpan.FromMilliseconds(10);

        private bool _isEnabled;
        /// <summary>
        /// Set only while a pulse watch is running; cancelling it stops the poll loop.
        /// </summary>
        private CancellationTokenSource _pulseCancellation;

        public SerialPortGnssDataProvider(ISerialPort serialPort, bool isBluetooth)
        {
            SerialPort = serialPort ?? throw new ArgumentNullException(nameof(serialPort));
            IsBluetooth = isBluetooth;
            // Removed again in Dispose and DisposeAsync, the only places that detach it.
            SerialPort.PortChanged += OnPortChanged;
        }

        public ISerialPort SerialPort { get; }

        public bool IsBluetooth { get; }

        public string PortName
        {
            get => SerialPort.PortName;
            set => SerialPort.PortName = value;
        }

        public int BaudRate
        {
            get => SerialPort.BaudRate;
            set => SerialPort.BaudRate = value;
        }

        /// <summary>
        /// Read only by Enable, so changing it while enabled takes effect on the next Enable.
        /// </summary>
        public bool PulseEnabled { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            private set
            {
                // The event is raised only on a real change, so repeated sets of the same value
                // stay silent.
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    IsEnabledChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler<GnssDataReceivedEventArgs> DataReceived;

        public event EventHandler PulseReceived;

        public event EventHandler<GnssDeviceErrorEventArgs> Error;

        public event EventHandler IsEnabledChanged;

        public event EventHandler<SerialPortChangedEventArgs> SerialPortChanged;

        /// <summary>
        /// A port for the given info, at its detected baud rate when one was found.
        /// </summary>
        public static SerialPortGnssDataProvider Create(SerialPortInfo portInfo, ILogger logger)
        {
            var serialPort = new NativeSerialPort(logger) { PortName = portInfo.PortName };
            // DetectedBaudRate is nullable; both null and 0 fail this test and leave the port's
            // own default (9600 for NativeSerialPort).
            if (portInfo.DetectedBaudRate > 0)
            {
                serialPort.BaudRate = portInfo.DetectedBaudRate.Value;
            }

            // A null IsBluetoothSerial counts as false.
            return new SerialPortGnssDataProvider(serialPort, portInfo.IsBluetoothSerial == true);
        }

        public async Task Enable(CancellationToken? cancellationToken = null)
        {
            // The token is checked only here, before opening; it cannot cancel the open itself.
            cancellationToken?.ThrowIfCancellationRequested();
            if (!SerialPort.IsOpen)
            {
                try
                {
                    await SerialPort.Enable(this).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Error is raised and the exception is rethrown, so both listeners and the
                    // caller see the failure.
                    Error?.Invoke(this, new GnssDeviceErrorEventArgs(e, false));
                    throw;
                }
            }

            // IsEnabled follows the port rather than being set to true, so a port that did not
            // open leaves it false and no pulse watch starts.
            IsEnabled = SerialPort.IsOpen;
            if (IsEnabled && PulseEnabled)
            {
                StartPulseWatch();
            }
        }

        public async Task Disable()
        {
            // The pulse poll is cancelled before the port closes, so it stops polling a port that
            // is going away.
            _pulseCancellation?.Cancel();
            _pulseCancellation = null;
            if (SerialPort.IsOpen)
            {
                await SerialPort.Disable().ConfigureAwait(false);
            }

            IsEnabled = false;
        }

        public Task SendCommand(string text) => SerialPort.Write(text);

        public Task SendCommand(byte[] data) => SerialPort.Write(data);

        /// <summary>
        /// The span is only valid during this call, so it is copied into a pooled buffer; the
        /// args are disposed when the handlers return.
        /// </summary>
        public void ReceiveData(Span<byte> data)
        {
            // Rent can return a larger block than asked for, so the real length is passed to the
            // args alongside it.
            IMemoryOwner<byte> buffer = MemoryPool<byte>.Shared.Rent(data.Length);
            data.CopyTo(buffer.Memory.Span);
            using var args = GnssDataReceivedEventArgs.Create(buffer, data.Length);
            DataReceived?.Invoke(this, args);
        }

        public void Dispose()
        {
            _pulseCancellation?.Cancel();
            SerialPort.PortChanged -= OnPortChanged;
            SerialPort.Dispose();
        }

        public async ValueTask DisposeAsync()
        {
            _pulseCancellation?.Cancel();
            SerialPort.PortChanged -= OnPortChanged;
            await SerialPort.DisposeAsync().ConfigureAwait(false);
        }

        private void OnPortChanged(object sender, SerialPortChangedEventArgs e)
        {
            // A port closed by its read loop also clears IsEnabled here, without any call to
            // Disable.
            IsEnabled = SerialPort.IsOpen;
            if (e.IsError)
            {
                Error?.Invoke(this, new GnssDeviceErrorEventArgs(new System.IO.IOException($"Serial port {PortName} closed on an error"), false));
            }

            SerialPortChanged?.Invoke(this, e);
        }

        private void StartPulseWatch()
        {
            var cancellation = new CancellationTokenSource();
            _pulseCancellation = cancellation;
            Task.Run(async () =>
            {
                // Seeded with the current level, so a line that is already high when the watch
                // starts does not count as a pulse.
                var last = SerialPort.CDHolding;
                // The loop ends on cancellation or as soon as the port is no longer open.
                while (!cancellation.IsCancellationRequested && SerialPort.IsOpen)
                {
                    var current = SerialPort.CDHolding;
                    // Only a low-to-high change counts. A line that stays high for many polls
                    // gives a single pulse.
                    if (current && !last)
                    {
                        // Raised on a thread-pool thread, not the caller's.
                        PulseReceived?.Invoke(this, EventArgs.Empty);
                    }

                    last = current;
                    await Task.Delay(PulsePollInterval).ConfigureAwait(false);
                }
            });
        }
    }
}
