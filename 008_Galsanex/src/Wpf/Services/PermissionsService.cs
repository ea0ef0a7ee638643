using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Android;
using Microsoft.Extensions.Logging;
using Windows.Devices.Geolocation;
using Windows.Devices.Radios;

namespace Galsanex.Wpf.Services;

/// <summary>
/// Desktop permissions: Windows location access, and the Bluetooth radio, which is switched on once
/// the user allows it.
/// </summary>
internal abstract class PermissionsService : IPermissionsService
{
    protected PermissionsService(ILogger logger)
    {
        Logger = logger;
    }

    protected ILogger Logger { get; }

    protected abstract Task<bool> RequestPermissionToEnableBluetooth();

    public async Task<BluetoothPermission> RequestBluetoothPermission(CancellationToken? cancellationToken = default)
    {
        var radios = await Radio.GetRadiosAsync();
        // A machine without a Bluetooth radio has nothing to switch on.
        if (radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth) is not { } radio)
        {
            return BluetoothPermission.Denied;
        }

        if (radio.State == RadioState.On)
        {
            return BluetoothPermission.Granted;
        }

        if (!await RequestPermissionToEnableBluetooth())
        {
            return BluetoothPermission.Denied;
        }

        var result = await radio.SetStateAsync(RadioState.On);
        Logger.LogInformation("Switching the Bluetooth radio on: {Result}", result);
        return result == RadioAccessStatus.Allowed ? BluetoothPermission.Granted : BluetoothPermission.Denied;
    }

    public async Task<GeoLocatorPermission> RequestLocationPermission(
        GeoLocatorPermission? requiredPermission = GeoLocatorPermission.WhileUsingApp,
        CancellationToken? cancellationToken = default)
    {
        // A desktop app that may use location may use it whenever it runs.
        var access = await Geolocator.RequestAccessAsync();
        return access == GeolocationAccessStatus.Allowed ? GeoLocatorPermission.Always : GeoLocatorPermission.Denied;
    }
}
