using DynamicData;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using System.ComponentModel.DataAnnotations;
using Galsanex.ViewModel.Configuration.Parameters;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.Configuration
{
    /// <summary>
    /// A page of configurations about the location service, providing ViewModels.
    /// </summary>
    public class RootLocationSourceConfigurationsPage : ConfigurationsPageViewModel
    {
        public RootLocationSourceConfigurationsPage(IConfigurationsPageNavigator configurationsNavigator) : base(configurationsNavigator)
        {
            // Always add shared settings for accuracy requirements and NTRIP corrections
            ConfigurationsSource.Add(new GeneralGpsConfigurationViewModel(configurationsNavigator));
            ConfigurationsSource.Add(new AccuracyThresholdConfigurationViewModel(configurationsNavigator));
            ConfigurationsSource.Add(new NtripConfigurationsPageItem(ConfigurationsNavigator));
            ConfigurationsSource.Add(new SpatialReferencePageItem(configurationsNavigator));

            // The foreground mode entry is added only on Android.
            if (Application.Platform == ApplicationPlatform.Android)
                ConfigurationsSource.Add(new AndroidForegroundModeConfigurationViewModel(configurationsNavigator));

        }

        /// <summary>
        /// Adapts the page to show configuration items specific to the current location provider and receiver
        /// </summary>
        public Task Initialize(IGeoLocator? currentProvider)
        {
            // Show geoid options when applicable
            if (GeoidHeightOffsettingDecorator.IsGeoidCompatibleLocationProvider(currentProvider, ConfigurationsNavigator.Application))
            {
                // Added after the constructor's items, so geoid appears below the shared settings.
                ConfigurationItem geoid = new GeoidConfigurationNestedPageItem(ConfigurationsNavigator);
                ConfigurationsSource.Add(geoid);
            }

            // Show receiver details if configurations are supported
            var receiver = (currentProvider as IGnssReceiverGeoLocator)?.Receiver;
            // A receiver that is disconnected is treated like no receiver; its configurations are
            // not shown.
            bool receiverIsConnected = receiver?.IsConnected ?? false;
            if (receiver is not null && receiverIsConnected)
            {
                bool hasReceiverConfigurations = receiver.Configurations?.Configurations?.Count > 0;
                if (hasReceiverConfigurations)
                {
                    ConfigurationItem gnssReceiverConfigurationViewModel = new GnssReceiverConfigurationsPageItem(ConfigurationsNavigator, receiver);
                    // Index 3 places the receiver entry just before the spatial reference item
                    // among the constructor's items. Reordering the constructor's additions
                    // changes where it lands.
                    ConfigurationsSource.Insert(3, gnssReceiverConfigurationViewModel);
                    // Returning here skips the Location Services entry whenever receiver
                    // configurations are shown.
                    return Task.CompletedTask;
                }
            }

            // Add any provider specific ones:
            // Add Location Services specific settings on platforms other than Windows
            if (ConfigurationsNavigator.Application.Platform != ApplicationPlatform.Windows)
            {
                // Matched by exact provider name string; any other name adds nothing.
                if (currentProvider?.ProviderName == "Location Services")
                {
                    ConfigurationsSource.Add(new LocationServicesConfigurationViewModel(ConfigurationsNavigator));
                }
            }
            
            return Task.CompletedTask;
        }
    }
}
