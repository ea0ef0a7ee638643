// The host's stand-in for Xamarin.Essentials' device implementation: the device is this machine,
// as the runtime describes it.
using System.Runtime.InteropServices;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Xamarin.Essentials' DeviceInfo also has Version, Idiom and DeviceType, which this stub
    /// lacks.
    /// </summary>
    public static class DeviceInfo
    {
        public static string Model => ReadDmi("product_name") ?? RuntimeInformation.RuntimeIdentifier;

        public static string Manufacturer => ReadDmi("sys_vendor") ?? "Unknown";

        public static string Name => Environment.MachineName;

        public static string VersionString => Environment.OSVersion.Version.ToString();

        public static DevicePlatform Platform => DevicePlatform.Create(
            OperatingSystem.IsLinux() ? "Linux" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsWindows() ? "Windows" : "Unknown");

        /// <summary>The machine's firmware (DMI) entry, where the system publishes one.</summary>
        private static string ReadDmi(string name)
        {
            var path = Path.Combine("/sys/class/dmi/id", name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        private readonly string _devicePlatform;

        private DevicePlatform(string devicePlatform) => _devicePlatform = devicePlatform;

        /// <summary>
        /// Only iOS is predefined here, while Xamarin.Essentials' DevicePlatform also defines
        /// Android, UWP, Unknown and others.
        /// </summary>
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public static DevicePlatform Create(string devicePlatform) => new DevicePlatform(devicePlatform);

        public bool Equals(DevicePlatform other) => string.Equals(_devicePlatform, other._devicePlatform, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);

        public override int GetHashCode() => _devicePlatform?.GetHashCode() ?? 0;

        public override string ToString() => _devicePlatform ?? string.Empty;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }
}
