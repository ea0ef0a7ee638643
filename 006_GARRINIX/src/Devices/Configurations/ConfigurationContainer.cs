/*
 * Keeps the registry of receiver configurations and the tree of groups that organises them. Groups
 * are looked up by integer key in _groups, and the root group is pre-registered there under
 * RootGroup (-1). Each registered configuration maps to the one group that holds it in
 * _configurations. A group must be registered before configurations or child groups are placed in
 * it. Save walks every registered configuration and lets those that can persist themselves write
 * to the given store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorroMex.Logging;

namespace GARRINIX.Devices.Configurations
{
    public class ConfigurationContainer : IConfigurationManager
    {
        public const int RootGroup = -1;
        /// <summary>
        /// Root of the tree; its key -1 equals RootGroup, so the constructor can index it like any
        /// other group.
        /// </summary>
        public ConfigurationGroup Configurations { get; } = new ConfigurationGroup(-1, Properties.Resources.Configurations, 0);
        private readonly ILogger _logger;

        /// <summary>
        /// Maps each configuration to its owning group. Dictionary lookups use the configuration's
        /// own equality, while GetConfiguration and HasConfiguration search by its Key property
        /// instead.
        /// </summary>
        private readonly Dictionary<ReceiverConfiguration, ConfigurationGroup> _configurations =
            new Dictionary<ReceiverConfiguration, ConfigurationGroup>();

        private readonly Dictionary<int, ConfigurationGroup> _groups = new Dictionary<int, ConfigurationGroup>();

        public ConfigurationContainer(ILogger logger)
        {
            _logger = logger;
            _groups.Add(RootGroup, Configurations);
        }

        public int TotalConfigurations => _configurations.Count;

        public IEnumerable<ReceiverConfiguration> AllConfigurations => _configurations.Keys;

        /// <summary>
        /// Lets the extension methods on IConfigurationManager reach this container's group and
        /// registration methods.
        /// </summary>
        public ConfigurationContainer Container => this;

        public ReceiverConfiguration GetConfiguration(int key)
        {
            // Linear search; returns null when no configuration has the key.
            return _configurations.Keys.FirstOrDefault(config => config.Key == key);
        }

        public ConfigurationGroup GetConfigurationGroup(int key)
        {
            // First throws InvalidOperationException for a key that was never registered, so check
            // with HasConfigurationGroup beforehand.
            return _groups.First(k => k.Key == key).Value;
        }

        public void RegisterConfigurationGroup(int groupKey, string displayName, int parentKey = RootGroup, int sortOrder = 0)
        {
            // Re-registering an existing key only renames the group and changes its sort order.
            // Its place in the tree stays the same, and parentKey is not used.
            if (_groups.ContainsKey(groupKey))
            {
                _logger.DebugFormatted("Configuration group {0} existed previously. Updating with name {1}", groupKey, displayName);
                var configurationGroup = _groups[groupKey];
                configurationGroup.DisplayName = displayName;
                configurationGroup.SortOrder = sortOrder;
            }
            else
            {
                var group = new ConfigurationGroup(groupKey, displayName, sortOrder);
                _groups.Add(key: groupKey, value: group);

                if (parentKey == RootGroup)
                {
                    Configurations.Children.Add(group);
                }
                else
                {
                    // The parent must already be registered or the indexer throws
                    // KeyNotFoundException, so parents are registered before their children.
                    var parent = _groups[parentKey];
                    parent.Children.Add(group);
                }
            }
        }

        public bool HasConfigurationGroup(int groupKey)
        {
            return _groups.ContainsKey(groupKey);
        }

        public bool HasConfiguration(int configurationKey)
        {
            return _configurations.Keys.Any(item => item.Key == configurationKey);
        }

        public void Register(ReceiverConfiguration configuration, int groupKey)
        {
            // Throws here instead of creating the missing group.
            if (!_groups.ContainsKey(groupKey))
            {
                throw new InvalidOperationException(
                    $"Configuration {configuration} cannot be registered because group {groupKey} was not registered previously");
            }

            // A configuration that is already present is first detached from its current group, so
            // it ends up in one group only. The lookup below finds that group's key by matching
            // the stored group value.
            if (_configurations.ContainsKey(configuration))
            {
                var oldConfig = _configurations.Keys.FirstOrDefault(config => config.Key == configuration.Key);
                _logger.WarnFormatted("Configuration {0} already existed in the container previously.  Removing previous {1} and re-adding {0}.", configuration, oldConfig);
                RemoveConfiguration(configuration, _groups.First(g => g.Value == _configurations[configuration]).Key);
            }

            var group = _groups[groupKey];
            _configurations.Add(key: configuration, value: group);
            group.Configurations.Add(configuration);
        }

        public bool RemoveConfiguration(ReceiverConfiguration configuration, int groupKey)
        {
            if (_groups.ContainsKey(groupKey))
            {
                var group = _groups[groupKey];
                // Removal from the group and removal from the registry are independent: a wrong
                // groupKey only logs a warning, and the configuration is still dropped from the
                // registry below.
                if (!group.Configurations.Remove(configuration))
                {
                    _logger.WarnFormatted("Configuration {0} did not exist in the group {1}", configuration, group);
                }
            }
            else
            {
                _logger.WarnFormatted("Configuration group {0} did not exist to remove configuration {1} from", groupKey, configuration);
            }

            if (!_configurations.Remove(configuration))
            {
                _logger.WarnFormatted("Configuration {0} was not registered previously and cannot be removed", configuration);
                return false;
            }

            return true;
        }

        public void Save(ISettingStore settingStore)
        {
            // Configurations that do not implement IPersistableConfiguration are skipped.
            foreach (var config in _configurations.Keys)
            {
                (config as IPersistableConfiguration)?.OnPersistData(settingStore);
            }
        }
    }
}
