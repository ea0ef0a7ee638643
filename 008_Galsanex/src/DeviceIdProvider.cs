using LorroMex.Logging;
using System;
using Galsanex.Services;

namespace Galsanex
{
    /// <summary>
    /// Uses basic settings defaults provided by the .NET Framework to create unique device IDs
    /// </summary>
    /// <remarks>
    /// This implementation uses <see cref="Xamarin.Essentials.Preferences"/> to store the randomized device ID
    /// for future lookups. This method allows us to be compliant with the most stringent of privacy requirements
    /// (i.e. we don't need ATT tracking) while still providing reliable machine IDs across an entire device fleet.
    /// All work is deferred to the <see cref="Xamarin.Essentials"/> Nuget package, allowing us to have a single
    /// implementation for Android and iOS.
    /// </remarks>
    public class DeviceIdProvider : IMachineIdProvider
    {
        /// <summary>
        /// The ID is created once and kept in preferences, so it stays the same until the app's
        /// preferences are cleared.
        /// </summary>
        public const string DeviceIdPreferenceKey = "device_id";

        public DeviceIdProvider(ILogger logger)
        {
            Logger = logger;
        }

        public ILogger Logger { get; }

        /// <inheritdoc />
        public string GetMachineId()
        {
            var deviceId = Xamarin.Essentials.Preferences.Get(DeviceIdPreferenceKey, string.Empty);
            if (string.IsNullOrEmpty(deviceId))
            {
                // If storing fails, the new ID is still returned but is not kept, so the next call
                // creates a different one.
                deviceId = Guid.NewGuid().ToString().ToUpperInvariant();
                try
                {
                    Xamarin.Essentials.Preferences.Set(DeviceIdPreferenceKey, deviceId);
                    Logger.Info($"Generated Device ID {deviceId} for device: {Xamarin.Essentials.DeviceInfo.Name} machine: {Environment.MachineName} user: {Environment.UserName}");
                }
                catch (Exception e)
                {
                    // This also catches failures from the log call above, after the ID was stored.
                    Logger.Error("Failed to log device ID information", e);
                }
            }
            else
            {
                // Normalized to upper case so stored IDs compare the same as new ones.
                deviceId = deviceId.ToUpperInvariant();
            }
            return deviceId;
        }

        /// <summary>
        /// Fallback order: device name, then OS user name, then machine name.
        /// </summary>
        public string GetUserName()
        {
            if (!string.IsNullOrEmpty(Xamarin.Essentials.DeviceInfo.Name))
                return Xamarin.Essentials.DeviceInfo.Name;
            
            if (!string.IsNullOrEmpty(Environment.UserName))
                return Environment.UserName;
            
            return Environment.MachineName;
        }

        public string GetDeviceName()
        {
            if (!string.IsNullOrEmpty(Xamarin.Essentials.DeviceInfo.Name))
                return Xamarin.Essentials.DeviceInfo.Name;
            
            return Environment.MachineName;
        }
    }
}
