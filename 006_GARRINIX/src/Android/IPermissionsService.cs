using System.Threading;
using System.Threading.Tasks;

namespace GARRINIX.Android
{
    public enum BluetoothPermission
    {
        Denied,
        Granted
    }

    /// <summary>
    /// Asks the user for the platform permissions the location providers need.
    /// </summary>
    public interface IPermissionsService
    {
        Task<BluetoothPermission> RequestBluetoothPermission(CancellationToken? cancellationToken = default);

        /// <summary>
        /// The permission granted, or Denied when the required one was refused.
        /// </summary>
        Task<GeoLocatorPermission> RequestLocationPermission(
            GeoLocatorPermission? requiredPermission = GeoLocatorPermission.WhileUsingApp,
            CancellationToken? cancellationToken = default);
    }
}
