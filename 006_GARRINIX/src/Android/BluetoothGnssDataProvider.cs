/*
 * Wraps a Bluetooth connection to a GNSS receiver and exposes it as a GNSS data provider. The
 * constructor is private, so Create pairs the device first and only then builds the instance.
 * Enable or Connect then opens the link with this object as the data receiver. Incoming bytes
 * arrive through ReceiveData and are republished as DataReceived events. State changes from the
 * underlying connection are mapped onto IsEnabled and the Error event.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using LorroMex;
using LorroMex.Android;
using LorroMex.IO.Ports;
using LorroMex.Logging;
using GARRINIX.Devices;
using SELVEREN.Platform.Android.Core.Utilities;
using IDataProvider = LorroMex.IO.Ports.IDataProvider;

namespace GARRINIX.Android;

public sealed class BluetoothGnssDataProvider : IGnssDataProvider, ISerialDataReceiver
{
    private readonly BluetoothDataProvider _bluetoothDataProvider;
    private bool _isEnabled;

    private BluetoothGnssDataProvider(BluetoothAdapter bluetoothAdapter, BluetoothDevice bluetoothDevice, ILogger logger)
    {
        BluetoothDevice = bluetoothDevice;
        Logger = logger;
        _bluetoothDataProvider = new BluetoothDataProvider(bluetoothAdapter, logger);
        // Subscribed in the constructor so every connection state change updates IsEnabled.
        _bluetoothDataProvider!.StateChanged += OnBluetoothStateChanged;
    }

    public BluetoothDevice BluetoothDevice { get; }
    public ILogger Logger { get; }

    public async ValueTask DisposeAsync()
    {
        if (_bluetoothDataProvider is not null)
        {
            await _bluetoothDataProvider.DisposeAsync().ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        _bluetoothDataProvider?.Dispose();
    }

    /// <summary>
    /// Gets a value indicating if the data receiver is enabled or not
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        private set
        {
            // Assigning the current value again raises no event, so IsEnabledChanged fires only on
            // real transitions.
            if (_isEnabled != value)
            {
                _isEnabled = value;
                IsEnabledChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;

    /// <summary>
    /// Occurs when a pulse type data is received by the Geode
    /// </summary>
    public event EventHandler? PulseReceived
    {
        // Subscribing and unsubscribing do nothing, so handlers attached to PulseReceived are
        // never called.
        add { }
        remove { }
    }

    public event EventHandler<GnssDeviceErrorEventArgs>? Error;

    public async Task Disable()
    {
        await _bluetoothDataProvider.Disconnect().ConfigureAwait(false);
    }

    public async Task Enable(CancellationToken? cancellationToken = null)
    {
        // Connects with this instance as the receiver, so received bytes come back through
        // ReceiveData; the cancellation token is not passed on.
        await _bluetoothDataProvider.Connect(BluetoothDevice, this, true);
    }

    public event EventHandler? IsEnabledChanged;

    // ReSharper disable once UnusedMember.Global
    public async Task SendCommand(string text)
    {
        // Text is encoded as UTF-8 and sent through the byte overload.
        await SendCommand(Encoding.UTF8.GetBytes(text)).ConfigureAwait(false);
    }

    // ReSharper disable once UnusedMember.Global
    public async Task SendCommand(byte[] data)
    {
        await _bluetoothDataProvider.Write(data).ConfigureAwait(false);
    }

    public void ReceiveData(Span<byte> data)
    {
        // The span cannot outlive this call, so its bytes are copied into a pooled buffer of at
        // least data.Length bytes. For example, 40 received bytes rent a buffer of 40 or more, and
        // the args record a length of 40.
        IMemoryOwner<byte> buffer = MemoryPool<byte>.Shared.Rent(data.Length);
        data.CopyTo(buffer.Memory.Span);
        // The args are disposed after all DataReceived handlers return, so handlers must consume
        // the data before returning.
        using var args = GnssDataReceivedEventArgs.Create(buffer, data.Length);
        DataReceived?.Invoke(this, args);
    }

    [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "ReSharper")]
    [SuppressMessage("ReSharper", "AsyncVoidLambda", Justification = "Event handlers.")]
    public static async Task<BluetoothGnssDataProvider> Create(BluetoothAdapter bluetoothAdapter, BluetoothDevice bluetoothDevice, IPermissionsService permission, ILogger logger, CancellationToken cancellationToken)
    {
        var pairer = new BluetoothDevicePairer(permission, logger);
        // Pairing must finish before construction; if it throws, no provider is created.
        await pairer.PairDevice(bluetoothDevice, cancellationToken).ConfigureAwait(false);

        return new BluetoothGnssDataProvider(bluetoothAdapter, bluetoothDevice, logger);
    }

    public async Task Connect()
    {
        // Opens the same connection as Enable, with this instance as the data receiver.
        await _bluetoothDataProvider.Connect(BluetoothDevice, this, true);
    }

    /// <summary>
    /// Handles the state of the BluetoothDataProvider changing
    /// to match that state on the top end.
    /// </summary>
    private void OnBluetoothStateChanged(object? sender, BluetoothStateChangeEventArgs e)
    {
        Logger.Info($"{BluetoothDevice.Name} bluetooth state changed to: '{e.State}'");

        // Reset and Finished only mark the provider disabled. Error also raises the Error event
        // with an IOException naming the device. Running marks it enabled, and any other state
        // throws.
        switch (e.State)
        {
            case BluetoothState.Reset:
                IsEnabled = false;
                return;
            case BluetoothState.Error:
                IsEnabled = false;
                RaiseError(new GnssDeviceErrorEventArgs(new IOException($"Connection to {BluetoothDevice.Name} failed"), false));
                return;
            case BluetoothState.Finished:
                IsEnabled = false;
                return;
            case BluetoothState.Running:
                IsEnabled = true;
                return;
            default:
                throw new ArgumentOutOfRangeException(nameof(e.State), e.State, $"Unexpected bluetooth device state {e.State}");
        }
    }

    private void RaiseError(GnssDeviceErrorEventArgs e) => Error?.Invoke(this, e);
}
