using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.IO.Ports;

namespace GARRINIX.Desktop.Services
{
    /// <summary>
    ///     This class is a wrapper over the serial port where we use the WIN32 API to work around a bug in the .NET Framework. When the frame rate of packets is less
    ///     than one packet per second, the VCP driver doesn't seem to notify the app in time to read the first byte of each packet. The workaround is to read the
    ///     port directly in a polling loop that runs until the port is closed. .NET Core doesn't have this bug, but we can't run the .NET 4.8
    ///     dependencies (including ApplicationCommon) in .NET Core.
    /// </summary>
    public sealed class UbloxVcpWorkaroundSerialPort : ISerialPort
    {
        private readonly object _stateLock = new object();

        private ISerialDataReceiver? _dataReceiver;

        /// <summary>
        /// Raw Win32 handle from OpenFile; valid only while IsOpen is true, and closed in
        /// DisableSync.
        /// </summary>
        private nint _handle;

        private Thread? _thread;

        public UbloxVcpWorkaroundSerialPort(string? portName)
        {
            PortName = portName;
        }

        public Stream BaseStream => throw new NotSupportedException();

        public string? PortName { get; set; }

        public int BaudRate { get; set; }

        /// <inheritdoc />
        public bool IsOpen { get; private set; }

        /// <inheritdoc />
        public bool CDHolding { get; }

        /// <inheritdoc />
        public bool BreakState { get; }

        /// <inheritdoc />
        public event EventHandler<SerialPortErrorReceivedEventArgs>? ErrorReceived;

        /// <inheritdoc />
        public event EventHandler<SerialPortPinChangedEventArgs>? PinChanged;

        /// <inheritdoc />
        public event EventHandler<SerialPortChangedEventArgs>? PortChanged;

        /// <inheritdoc />
        public Task Disable()
        {
            DisableSync();
            return Task.CompletedTask;
        }

        private void DisableSync()
        {
            lock (_stateLock)
            {
                if (!IsOpen)
                {
                    return;
                }

                // Interrupt ends the read loop even while the thread is blocked in Sleep; clearing
                // IsOpen below also makes it leave at its next check.
                _thread!.Interrupt();
                var joined = false;

                try
                {
                    IsOpen = false;
                    // Joining before CloseHandle keeps the handle from closing while ReadFile
                    // still uses it.
                    joined = _thread.Join(TimeSpan.FromSeconds(2));

                    CloseHandle(_handle);
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (!joined)
                    {
                        // The thread is buggy and refused to stop; assume that the only bad thing will occur is that it'll leave the handle unclosed.
                        // Try to join for an absurd amount of time.
                        _thread.Join(TimeSpan.FromSeconds(5));
                    }
                }
            }
        }

        /// <inheritdoc />
        public Task Enable(ISerialDataReceiver? dataReceiver)
        {
            // Win32 OpenFile access flag for opening the file for both reading and writing.
            const uint OF_READWRITE = 2;

            lock (_stateLock)
            {
                if (IsOpen)
                {
                    throw new InvalidOperationException("Port is already open.");
                }

                _dataReceiver = dataReceiver;

                // WIN32:
                _handle = OpenFile(PortName!, out var _, OF_READWRITE);
                // Both zero and -1 (INVALID_HANDLE_VALUE) are treated as failure; on failure
                // IsOpen stays false and no thread starts.
                if (_handle == IntPtr.Zero || _handle == new IntPtr(-1))
                {
                    throw new IOException("Failed to open port.");
                }

                // IsOpen is set before the thread starts, so its first loop check sees the port
                // open.
                IsOpen = true;
                _thread = new Thread(ReadThread);
                _thread.Start();

                PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.Enabled, false));
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task Write(byte[] data)
        {
            // ReadFile and WriteFile take a raw pointer, so the managed bytes are copied into
            // unmanaged memory that is freed even if the write fails.
            var ptr = Marshal.AllocHGlobal(data.Length);

            try
            {
                Marshal.Copy(data, 0, ptr, data.Length);

                if (!WriteFile(_handle, ptr, data.Length, out var bytesWritten, IntPtr.Zero))
                {
                    throw new IOException("Write failed.");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task Write(string text)
        {
            // Text is sent as UTF-8; plain ASCII commands send one byte per character.
            await Write(Encoding.UTF8.GetBytes(text)).ConfigureAwait(false);
        }

        private unsafe void ReadThread()
        {
            const int bufferSize = 65536;
            using var ownedBuffer = MemoryPool<byte>.Shared.Rent(bufferSize);
            // Pinned for the thread's whole life so the pointer given to ReadFile stays valid
            // across reads; unpinned in finally.
            var memory = ownedBuffer.Memory.Pin();

            try
            {
                while (IsOpen)
                {
                    // Polling ReadFile directly takes the place of the driver's data-received
                    // notification; zero bytes read is normal and just leads to the sleep.
                    if (ReadFile(_handle, memory.Pointer, bufferSize, out var bytesRead, IntPtr.Zero))
                    {
                        if (bytesRead > 0)
                        {
                            // The receiver gets a span over the shared buffer that the next read
                            // overwrites, so it must copy any bytes it keeps.
                            _dataReceiver?.ReceiveData(ownedBuffer.Memory.Slice(0, bytesRead).Span);
                        }
                    }
                    else
                    {
                        // Any read error throws, and the catch below then closes the port and
                        // reports the close as an error.
                        ThrowWin32Error();
                    }

                    // No more data. Sleep.
                    if (IsOpen)
                    {
                        // A 100 ms pause between polls bounds CPU use; data arriving in the
                        // meantime waits in the driver buffer.
                        Thread.Sleep(100);
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (Exception)
            {
                // A read failure, e.g. the device unplugged, closes the port as Disable would,
                // unless Disable already did.
                lock (_stateLock)
                {
                    if (!IsOpen)
                        return;

                    IsOpen = false;
                    CloseHandle(_handle);
                }

                PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.Disabled, true));
            }
            finally
            {
                memory.Dispose();
            }
        }

        private static void ThrowWin32Error()
        {
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        private void RaiseErrorReceived(SerialPortErrorReceivedEventArgs args)
        {
            ErrorReceived?.Invoke(this, args);
        }

        private void RaisePinChange(SerialPortPinChangedEventArgs args)
        {
            PinChanged?.Invoke(this, args);
        }

        public async ValueTask DisposeAsync()
        {
            await Disable().ConfigureAwait(false);
        }

        public void Dispose()
        {
            DisableSync();
        }

        #region PInvoke - the next level down from enterprise Java

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenFile(string lpFileName, out OFSTRUCT lpReOpenBuff, uint uStyle);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern unsafe bool ReadFile(IntPtr hFile, void* lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr hFile, IntPtr lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool WaitCommEvent(IntPtr hFile, out int lpEventMask, IntPtr lpOverlapped);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool SetCommMask(IntPtr hFile, int dwEvtMask);

        private const int EV_RXCHAR = 1;

        private struct OFSTRUCT
        {
            public readonly byte cBytes;

            public readonly byte fFixedDisk;

            public readonly short nErrCode;

            public readonly short nReserved1;

            public readonly short nReserved2;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public readonly char[] szPathName;
        }

        #endregion
    }

    public class UBloxSerialPortProvider : ISerialPortProvider
    {
        /// <inheritdoc />
        public ISerialPort GetPort(bool useTraditionalEvents = false)
        {
            // The port name starts null and must be set before Enable, which opens PortName; the
            // flag argument has no effect here.
            return new UbloxVcpWorkaroundSerialPort(null);
        }

        /// <inheritdoc />
        public IEnumerable<string> GetPortNames()
        {
            return SerialPort.GetPortNames();
        }
    }
}
