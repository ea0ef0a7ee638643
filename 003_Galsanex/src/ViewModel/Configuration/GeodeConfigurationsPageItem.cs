/*
 * Builds the nested settings page for a connected Geode device. It gathers the update-rate,
 * correction and SBAS configurations from anywhere in the receiver's configuration tree and
 * removes the auto option from each correction configuration. It then refreshes each one against
 * the receiver and wraps them all in a multi-configuration view model. The page title uses the
 * receiver name, plus the Geode serial number when the receiver is a Hemisphere receiver reporting
 * one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Configuration
{
    public class GeodeConfigurationsPageItem : NestedConfigurationPageItem
    {
        public GeodeConfigurationsPageItem(IConfigurationsPageNavigator configurationsNavigator, IGnssReceiver receiver)
            : base(configurationsNavigator)
        {
            Receiver = receiver;
        }

        public override string Description => "Settings specific to the connected Geode device";

        public override string DisplayName => "Geode Receiver Settings";

        public IGnssReceiver Receiver { get; }

        protected override async Task<ConfigurationViewModel> LoadNestedConfigurations()
        {
            return await LoadGeodeConfigurationsPage(ConfigurationsNavigator, Receiver);
        }

        private static async Task<MultiConfigurationViewModel> LoadGeodeConfigurationsPage(
            IConfigurationsPageNavigator configurationsNavigator,
            IGnssReceiver receiver)
        {
            // ToList evaluates the lazy Concat/Where chain once, so the same instances that are
            // refreshed here are the ones wrapped into view models below.
            var configurations = GatherGeodeConfigurations(receiver.Configurations).ToList();

            foreach (ReceiverConfiguration config in configurations)
            {
                // Exclude auto configuration from the Geode manager (don't add to collection, don't set)
                if (config is CorrectionConfiguration correction)
                {
                    correction.ExcludeAuto();
                }

                // Each refresh is awaited before the next starts, so configurations refresh one at
                // a time in the order the tree walk produced.
                await config.Refresh(receiver);
            }

            string receiverIdString = receiver?.ReceiverName ?? StringResources.Receiver;
            // A serial of 0 or less leaves the name bare; for example, serial 1234 turns the name
            // into "name (1234)".
            if (receiver is HemisphereReceiver hemisphereReceiver && hemisphereReceiver.GeodeSerialNumber > 0)
            {
                receiverIdString = $"{receiverIdString} ({hemisphereReceiver.GeodeSerialNumber})";
            }

            return new MultiConfigurationViewModel(
                configurations.Select(config => new ReceiverConfigurationViewModel(receiver, config, configurationsNavigator)),
                configurationsNavigator,
                $"{receiverIdString} {StringResources.Receiver} {StringResources.Settings}",
                "Settings Specific to the connected Geode Device");
        }

        /// <summary>
        /// Walks the tree depth first: a group's own configurations come before those of its
        /// children, and the type filter is applied at every level of the recursion.
        /// </summary>
        private static IEnumerable<ReceiverConfiguration> GatherGeodeConfigurations(ConfigurationGroup configurationGroup)
        {
            // These are the configurations we will show on the Geode
            IEnumerable<ReceiverConfiguration> configurations = new List<ReceiverConfiguration>() {};

            // So we need to recursively find the config we're looking for
            configurations = configurations.Concat(configurationGroup.Configurations);

            foreach (var child in configurationGroup.Children)
            {
                configurations = configurations.Concat(GatherGeodeConfigurations(child));
            }

            return configurations.Where(ShouldIncludeConfiguration);
        }

        /// <summary>
        /// Type patterns also match subclasses of these three types; every other configuration is
        /// dropped from the page.
        /// </summary>
        private static bool ShouldIncludeConfiguration(ReceiverConfiguration configuration) =>
            configuration switch
            {
                UpdateRateConfiguration or CorrectionConfiguration or SbasConfiguration => true,
                _ => false
            };
    }
}
