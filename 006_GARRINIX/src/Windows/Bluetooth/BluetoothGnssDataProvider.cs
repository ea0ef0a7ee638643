/*
 * Create checks Bluetooth permission and resolves the device's serial port service, then hands it
 * to a private constructor. Enable connects a StreamSocket to that service and starts Read on the
 * thread pool. Read loads chunks, copies each into a pooled buffer and raises DataReceived. On a
 * failure it calls Close and then raises Error. Close is the one teardown path, used by Disable,
 * Dispose and the read loop: it cancels reading, disposes the socket and clears IsEnabled. _socket
 * and _reading are set by Enable and cleared only by Close.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Android;
using GARRINIX.Devices;
using Microsoft.Extensions.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace GARRINIX.Windows.Bluetooth;

/// <summary>
/// A receiver's data over its Bluetooth serial port (RFCOMM) on Windows: Enable connects a socket to the device's
/// serial port service and reads from it until Disable or a failure, which raises Error.
/// </summary>
public sealed class BluetoothGnssDataProvider : IGnssDataProvider
{
    /// <summary>
    /// Most bytes asked for by one LoadAsync call, and so the largest chunk in one DataReceived.
    /// </summary>
    private const uint ReadSize = 1024;
    private readonly RfcommDeviceService _service;
    private readonly ILogger _logger;
    /// <summary>
    /// Non-null only while connected. SendCommand fails when it is null.
    /// </summary>
    private StreamSocket? _socket;
    private CancellationTokenSource? _reading;
    private bool _isEnabled;

    /// <summary>
    /// Private, so an instance only comes from Create with a resolved service.
    /// </summary>
    private BluetoothGnssDataProvider(RfcommDeviceService service, ILogger logger)
    {
        _service = service;
        _logger = logger;
    }

    /// <summary>
    /// Finds the device's serial port service (the cached list first, then the device itself); a refused
    /// permission or a device without one throws.
    /// </summary>
    public static async Task<BluetoothGnssDataProvider> Create(DeviceInformation deviceInformation, IPermissionsService permissions, ILogger logger, CancellationToken cancellationToken)
    {
        // Permission is checked before the device is touched at all; anything but Granted throws.
        if (await permissions.RequestBluetoothPermission(cancellationToken).ConfigureAwait(false) != BluetoothPermission.Granted)
        {
            throw new InvalidOperationException("Bluetooth permission was denied");
        }

        // FromIdAsync gives null for a device that cannot be reached, which becomes an IOException
        // here.
        var device = await BluetoothDevice.FromIdAsync(deviceInformation.Id).AsTask(cancellationToken).ConfigureAwait(false)
            ?? throw new IOException($"Bluetooth device {deviceInformation.Name} is not available");
        // The cached list is tried first, and the device itself is queried (Uncached) only when
        // the cache holds no serial port service.
        var services = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort, BluetoothCacheMode.Cached).AsTask(cancellationToken).ConfigureAwait(false);
        var service = services.Services.FirstOrDefault()
            ?? (await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort, BluetoothCacheMode.Uncached).AsTask(cancellationToken).ConfigureAwait(false)).Services.FirstOrDefault()
            ?? throw new IOException($"Bluetooth device {deviceInformation.Name} has no serial port service");
        return new BluetoothGnssDataProvider(service, logger);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        private set
        {
            if (_isEnabled != value)
            {
                _isEnabled = value;
                IsEnabledChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;

    /// <summary>
    /// Only serial providers have pulses: subscriptions are discarded.
    /// </summary>
    public event EventHandler? PulseReceived
    {
        add { }
        remove { }
    }

    public event EventHandler<GnssDeviceErrorEventArgs>? Error;
    public event EventHandler? IsEnabledChanged;

    public async Task Enable(CancellationToken? cancellationToken = null)
    {
        // Enable on a connected provider returns without reconnecting.
        if (IsEnabled)
        {
            return;
        }

        var socket = new StreamSocket();
        // If the connect fails or is cancelled, the exception propagates before any field changes,
        // so IsEnabled stays false.
        await socket.ConnectAsync(_service.ConnectionHostName, _service.ConnectionServiceName)
            .AsTask(cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
        _socket = socket;
        _reading = new CancellationTokenSource();
        IsEnabled = true;
        // Enable returns once the socket is connected and does not wait for any data.
        _ = Task.Run(() => Read(socket, _reading.Token));
    }

    public Task Disable()
    {
        Close();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Text commands are sent as UTF-8.
    /// </summary>
    public Task SendCommand(string text) => SendCommand(Encoding.UTF8.GetBytes(text));

    public async Task SendCommand(byte[] data)
    {
        var socket = _socket ?? throw new InvalidOperationException("The Bluetooth connection is not open");
        await socket.OutputStream.WriteAsync(data.AsBuffer()).AsTask().ConfigureAwait(false);
        // The flush follows every write, so each command is pushed out before the task completes.
        await socket.OutputStream.FlushAsync().AsTask().ConfigureAwait(false);
    }

    private async Task Read(StreamSocket socket, CancellationToken cancellationToken)
    {
        // Partial lets LoadAsync complete as soon as some bytes arrive, rather than waiting for
        // all ReadSize bytes.
        using var reader = new DataReader(socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancelling the token aborts the pending load with OperationCanceledException,
                // which ends the loop without reporting an error.
                var length = (int)await reader.LoadAsync(ReadSize).AsTask(cancellationToken).ConfigureAwait(false);
                // Zero bytes means the remote end closed the stream, and it is treated as a
                // failure.
                if (length == 0)
                {
                    throw new IOException($"The Bluetooth connection to {_service.ConnectionHostName} was closed");
                }

                // The args are disposed when the handlers return: handlers copy what they keep.
                var bytes = new byte[length];
                reader.ReadBytes(bytes);
                // The rented block can be larger than length, so length is passed along with it.
                var buffer = MemoryPool<byte>.Shared.Rent(length);
                bytes.CopyTo(buffer.Memory.Span);
                using var args = GnssDataReceivedEventArgs.Create(buffer, length);
                DataReceived?.Invoke(this, args);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, e.Message);
            // Close runs before Error is raised, so handlers already see IsEnabled as false.
            Close();
            Error?.Invoke(this, new GnssDeviceErrorEventArgs(e, false));
        }
    }

    /// <summary>
    /// Safe to call repeatedly: every step checks for null, and IsEnabled raises its event only on
    /// a change.
    /// </summary>
    private void Close()
    {
        _reading?.Cancel();
        _reading = null;
        _socket?.Dispose();
        _socket = null;
        IsEnabled = false;
    }

    public void Dispose() => Close();

    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }
}
