/*
 * Gives any IConfigurationManager the group and registration operations by forwarding them to its
 * Container.
 */
namespace GARRINIX.Devices.Configurations
{
    public static class ConfigurationManagerExtensions
    {
        public static void RegisterGroup(this IConfigurationManager manager, int groupKey, string displayName, int parentKey = ConfigurationContainer.RootGroup, int sortOrder = 0)
        {
            manager.Container.RegisterConfigurationGroup(groupKey, displayName, parentKey, sortOrder);
        }

        /// <summary>
        /// Without a groupKey, the configuration goes into the root group.
        /// </summary>
        public static void Register(this IConfigurationManager manager, ReceiverConfiguration configuration, int groupKey = ConfigurationContainer.RootGroup)
        {
            manager.Container.Register(configuration, groupKey);
        }

        public static ReceiverConfiguration GetConfiguration(this IConfigurationManager manager, ConfigurationType type)
        {
            // Uses the enum's integer value as the configuration key.
            return manager.GetConfiguration((int)type);
        }

        public static bool HasConfigurationGroup(this IConfigurationManager manager, int groupKey)
        {
            return manager.Container.HasConfigurationGroup(groupKey);
        }

        /// <summary>
        /// Defaults to the root group. For a configuration that sits in another group, this logs a
        /// warning about the group but still removes the configuration from the registry.
        /// </summary>
        public static bool RemoveConfiguration(this IConfigurationManager manager, ReceiverConfiguration configuration, int groupKey = ConfigurationContainer.RootGroup)
        {
            return manager.Container.RemoveConfiguration(configuration, groupKey);
        }
    }
}
