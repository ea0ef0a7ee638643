/*
 * Backed by long rather than int; AlreadyConnected is 0 and BluetoothDisabled is 4.
 */
namespace Galsanex.Services;

public enum BluetoothDiscoveryResultError : long
{
    AlreadyConnected,
    NotFound,
    Cancelled,
    Failed,
    BluetoothDisabled
}
