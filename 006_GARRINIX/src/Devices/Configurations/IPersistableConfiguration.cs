/*
 * Contracts for saving and reloading configuration through a key-value setting store, and for
 * looking up receiver configurations and configuration groups by integer key.
 */
namespace GARRINIX.Devices.Configurations
{
    public interface IPersistableConfiguration
	{
        /// <summary>
        /// Called by GnssReceiver to save settings 
        /// from configuration manager to the application settings.
        /// </summary>
		void OnPersistData(ISettingStore settingStorage);

        void OnRefresh(ISettingStore settingStore);
    }

    public interface ISettingStore
    {
        /// <summary>
        /// There are two Save overloads: a string argument binds to the string version at compile
        /// time, and any other value binds to the object version.
        /// </summary>
        void Save(string setting, string value);
        void Save(string setting, object value);
        string Get(string setting);
        T Get<T>(string setting);
    }

    public interface IConfigurationManager
    {
        ConfigurationContainer Container { get; }
        ReceiverConfiguration GetConfiguration(int key);
        ConfigurationGroup GetConfigurationGroup(int key);
        ConfigurationGroup Configurations { get; }
        int TotalConfigurations { get; }
    }
}
