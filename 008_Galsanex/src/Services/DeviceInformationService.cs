using Xamarin.Essentials;

namespace Galsanex.Services
{
    /// <summary>
    /// Device details for diagnostics, as Xamarin.Essentials reports them for the running device.
    /// </summary>
    public class DeviceInformationService : IDeviceInformationService
    {
        public string GetDeviceModel() => DeviceInfo.Model;

        public string GetDeviceOemName() => DeviceInfo.Manufacturer;

        public string GetOsVersion() => DeviceInfo.VersionString;
    }
}
