/*
 * Assembles the NTRIP settings for one receiver, with all the work done in the constructor and
 * read-only properties afterwards. It fetches the receiver's NTRIP and NTRIP-start configurations
 * by key and creates new profile and diagnostics configurations. It then wraps profile, start and
 * diagnostics in view models, in that order, and exposes the profile's first pick-list parameter.
 */
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration
{
    public class NtripConfigurations
    {
        public NtripConfigurations(
            IConfigurationsPageNavigator configurationsNavigator,
            IGnssReceiver receiver)
        {
            ConfigurationsNavigator = configurationsNavigator;
            Receiver = receiver;
            // Each cast throws if the configuration stored under the key has a different type;
            // NtripConfiguration is kept but gets no view model.
            NtripConfiguration = (NtripConfiguration)receiver.GetConfiguration(NtripConfiguration.NtripConfigurationKey);
            NtripStartConfig = (NtripStartConfig)receiver.GetConfiguration(NtripStartConfig.NtripStartConfigKey);
            NtripProfileConfiguration = new NtripProfileConfiguration();
            NtripDiagnosticsConfiguration = new NtripDiagnosticsConfiguration();

            ViewModels = new ReceiverConfiguration[] { NtripProfileConfiguration, NtripStartConfig, NtripDiagnosticsConfiguration }
                .Select(c => new ReceiverConfigurationViewModel(Receiver, c, ConfigurationsNavigator)).ToList();

            // Takes the first pick-list among the profile view model's parameter items, and throws
            // if there is none.
            NtripProfilePickList = ViewModels
                .First(v => v.Configuration is NtripProfileConfiguration)
                .ParametersSource.Items.OfType<PickListParameterViewModel>()
                .First();
        }

        public PickListParameterViewModel NtripProfilePickList { get; }

        public IConfigurationsPageNavigator ConfigurationsNavigator { get; }

        public IGnssReceiver Receiver { get; }

        public NtripConfiguration NtripConfiguration { get; }

        public NtripStartConfig NtripStartConfig { get; }

        public NtripProfileConfiguration NtripProfileConfiguration { get; }

        public NtripDiagnosticsConfiguration NtripDiagnosticsConfiguration { get; }

        public IReadOnlyList<ReceiverConfigurationViewModel> ViewModels { get; }
    }
}
