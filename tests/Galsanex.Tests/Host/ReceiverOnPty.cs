using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Galsanex.Tests.Devices;
using LorroMex.IO.Ports;
using Microsoft.Win32.SafeHandles;

namespace Galsanex.Tests.Host;

/// <summary>
/// A receiver on a pseudo-terminal (libc's posix_openpt), for the hosted app: the slave's path (PortName) is the
/// serial port the app opens; at the master side the test's receiver stand-in answers what the app writes and
/// sends its NMEA. Everything the app writes is kept in <see cref="Received"/>.
/// </summary>
public sealed class ReceiverOnPty : ISerialDataReceiver, IDisposable
{
    private readonly FileStream _master;

    public ReceiverOnPty(StandInKind kind)
    {
        var fd = posix_openpt(2 | 0x100 | 0x800); // O_RDWR | O_NOCTTY | O_NONBLOCK
        var termios = new byte[256];
        if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0 || tcgetattr(fd, termios) != 0)
            throw new IOException($"No pseudo-terminal: errno {Marshal.GetLastPInvokeError()}");
        // Raw: no echo and no line editing, as a serial line.
        cfmakeraw(termios);
        tcsetattr(fd, 0, termios);
        PortName = Marshal.PtrToStringAnsi(ptsname(fd))!;
        _master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
        Device = new GnssReceiverStandIn(kind) { PortName = PortName };
        Device.Enable(this);
        Task.Factory.StartNew(ReadLoop, TaskCreationOptions.LongRunning);
    }

    public string PortName { get; }

    public GnssReceiverStandIn Device { get; }

    public ConcurrentQueue<byte[]> Received { get; } = new();

    void ISerialDataReceiver.ReceiveData(Span<byte> data)
    {
        try
        {
            _master.Write(data);
        }
        catch (IOException)
        {
            // nobody reads the port: what it would not take is dropped
        }
    }

    private async Task ReadLoop()
    {
        var buffer = new byte[4096];
        while (true)
        {
            var read = 0;
            try
            {
                read = _master.Read(buffer);
            }
            catch (IOException)
            {
                // nothing written yet, or the app has closed the port (EIO until it opens it again)
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (read <= 0)
            {
                await Task.Delay(20);
                continue;
            }
            var bytes = buffer[..read];
            Received.Enqueue(bytes);
            await Device.Write(bytes);
        }
    }

    public void Dispose()
    {
        Device.Dispose();
        _master.Dispose();
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);
}
