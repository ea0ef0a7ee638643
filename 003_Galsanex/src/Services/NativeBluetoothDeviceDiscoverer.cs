/*
 * Defines an optional native Bluetooth device picker and a default class that keeps its interface
 * defaults. By default the picker is reported as not required, and showing it completes at once.
 * It also defines an exception that carries a discovery error value.
 */
using System;
using System.Threading.Tasks;

namespace Galsanex.Services;

public interface INativeBluetoothDeviceDiscoverer
{
    bool RequiresNativeBluetoothDeviceDiscoverer => false;

    Task ShowNativeBluetoothDeviceDiscoverer() => Task.CompletedTask;
}

/// <summary>
/// This class inherits both default members, which can therefore be reached only through an
/// INativeBluetoothDeviceDiscoverer reference.
/// </summary>
public class DefaultNativeBluetoothDeviceDiscoverer : INativeBluetoothDeviceDiscoverer { }

public class BluetoothDiscoveryResultException : Exception
{
    public BluetoothDiscoveryResultException(BluetoothDiscoveryResultError error)
    {
        this.Error = error;
    }

    public BluetoothDiscoveryResultException(BluetoothDiscoveryResultError error, string message)
        : base(message)
    {
        this.Error = error;
    }

    public BluetoothDiscoveryResultException(BluetoothDiscoveryResultError error, string message, Exception innerException)
        : base(message, innerException)
    {
        this.Error = error;
    }

    public BluetoothDiscoveryResultError Error { get; }
}
