/*
 * Runs a Windows DeviceWatcher over paired Bluetooth devices for a fixed time and turns its
 * callbacks into three events. A device is recorded in _accepted only when the async filter
 * accepts it. Updated and Removed are raised only for recorded devices, so rejected devices are
 * never reported. The watcher is created for each discovery run and torn down in Stop, which both
 * the end of the run and Dispose call.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Android;
using Microsoft.Extensions.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace DorneBex.Core.Windows.Bluetooth;

/// <summary>
/// Watches the paired Bluetooth devices for a while: each device the filter accepts is reported as detected, again
/// when Windows updates it (a name that arrives late), and as removed when it goes.
/// </summary>
public sealed class BluetoothDeviceWatcher : IDisposable
{
    /// <summary>
    /// Requested from the watcher as an extra property, so GetMacAddress can read the address
    /// without parsing the id.
    /// </summary>
    private const string DeviceAddressProperty = "System.Devices.Aep.DeviceAddress";
    /// <summary>
    /// Six colon-separated hex pairs at the very end of a device id, in any letter case.
    /// </summary>
    private static readonly Regex MacAddressAtEnd = new("([0-9a-f]{2}:){5}[0-9a-f]{2}$", RegexOptions.IgnoreCase);

    private readonly IPermissionsService _permissions;
    private readonly ILogger _logger;
    private readonly Func<DeviceInformation, Task<bool>> _filter;
    /// <summary>
    /// Keyed by device id; written and read from the watcher callbacks, hence a concurrent
    /// dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceInformation> _accepted = new();
    private DeviceWatcher? _watcher;

    public BluetoothDeviceWatcher(IPermissionsService permissions, ILogger logger, Func<DeviceInformation, Task<bool>> filter)
    {
        _permissions = permissions;
        _logger = logger;
        _filter = filter;
    }

    public event EventHandler<DeviceInformation>? Detected;
    public event EventHandler<DeviceInformation>? Updated;
    public event EventHandler<DeviceInformation>? Removed;

    /// <summary>
    /// The device's Bluetooth address ("aa:bb:cc:dd:ee:ff"), or null when neither its properties nor its id hold one.
    /// </summary>
    public static string? GetMacAddress(DeviceInformation deviceInformation)
    {
        // The property wins when it holds a non-empty string; otherwise the trailing address in
        // the id is used.
        if (deviceInformation.Properties.TryGetValue(DeviceAddressProperty, out var address) && address is string text && !string.IsNullOrEmpty(text))
        {
            return text;
        }

        var match = MacAddressAtEnd.Match(deviceInformation.Id ?? string.Empty);
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Watches until the time is up; cancelling ends the watch with OperationCanceledException. A refused Bluetooth
    /// permission is an InvalidOperationException.
    /// </summary>
    public async Task DiscoverBluetoothDevicesAsync(CancellationToken cancellationToken, TimeSpan timeout)
    {
        // Permission is asked first; nothing is watched unless it is granted.
        if (await _permissions.RequestBluetoothPermission(cancellationToken).ConfigureAwait(false) != BluetoothPermission.Granted)
        {
            throw new InvalidOperationException("Bluetooth permission was denied");
        }

        // True limits the watch to paired devices, and the address property is requested along
        // with each device.
        _watcher = DeviceInformation.CreateWatcher(BluetoothDevice.GetDeviceSelectorFromPairingState(true),
            new[] { DeviceAddressProperty }, DeviceInformationKind.AssociationEndpoint);
        _watcher.Added += WhenAdded;
        _watcher.Updated += WhenUpdated;
        _watcher.Removed += WhenRemoved;
        _watcher.Start();
        try
        {
            // The normal end is the timeout. A cancelled token makes Task.Delay throw, and the
            // finally stops the watcher in both cases.
            await Task.Delay(timeout, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Stop();
        }
    }

    /// <summary>
    /// async void because it is an event handler. Every exception, including the filter's, is
    /// caught and logged here, since no caller can observe it.
    /// </summary>
    private async void WhenAdded(DeviceWatcher sender, DeviceInformation deviceInformation)
    {
        try
        {
            if (await _filter(deviceInformation).ConfigureAwait(false))
            {
                // The indexer replaces an earlier entry with the same id.
                _accepted[deviceInformation.Id] = deviceInformation;
                Detected?.Invoke(this, deviceInformation);
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Bluetooth device {Id} was not added", deviceInformation.Id);
        }
    }

    private void WhenUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        // Updates for devices that were not accepted are ignored. The stored object is updated in
        // place, so Updated carries the same instance that Detected did.
        if (_accepted.TryGetValue(update.Id, out var deviceInformation))
        {
            deviceInformation.Update(update);
            Updated?.Invoke(this, deviceInformation);
        }
    }

    private void WhenRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        if (_accepted.TryRemove(update.Id, out var deviceInformation))
        {
            Removed?.Invoke(this, deviceInformation);
        }
    }

    private void Stop()
    {
        if (_watcher is null)
        {
            return;
        }

        // Handlers are detached first, so no new callback reaches this object after Stop.
        _watcher.Added -= WhenAdded;
        _watcher.Updated -= WhenUpdated;
        _watcher.Removed -= WhenRemoved;
        // Stop is called only while the watcher is running or has finished its enumeration; in any
        // other status the watcher is just dropped.
        if (_watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
        {
            _watcher.Stop();
        }
        // Clearing the field makes a second Stop, e.g. Dispose after a finished run, return at
        // once.
        _watcher = null;
    }

    public void Dispose() => Stop();
}
