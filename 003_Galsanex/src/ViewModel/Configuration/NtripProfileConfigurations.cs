/*
 * Assembles the view models for editing one NTRIP profile: a profile-name entry configuration and
 * the receiver's NTRIP configuration. Each is wrapped in a ReceiverConfigurationViewModel that
 * shares the same receiver and navigator. The NTRIP one also gets a spatial-reference parameter,
 * and its selection callback, OnSpatialReferenceAdded, checks the chosen system before storing it.
 * Everything is built in the constructor, and the properties expose the parts for the page to
 * bind.
 */
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration
{
    public class NtripProfileConfigurations
    {
        public NtripProfileConfigurations(IConfigurationsPageNavigator configurationsNavigator, IGnssReceiver receiver)
        {
            ConfigurationsNavigator = configurationsNavigator;
            Receiver = receiver;
            ProfileEntryConfiguration = new NtripProfileEntryConfiguration();
            // The cast assumes the receiver keeps an NtripConfiguration under key int.MinValue +
            // 1; any other non-null type there makes the constructor throw InvalidCastException.
            NtripConfiguration = (NtripConfiguration)Receiver.GetConfiguration(int.MinValue + 1);
            NtripConfiguration.DisplayName = string.Empty;
            NtripConfiguration.MountPointParameter.Description = "Add, download, or select mount point";

            // SridConfig must be set before the Select below, because ToList runs the lambda at
            // once and the lambda reads SridConfig.
            SridConfig = SpatialReferenceConfigurationViewModel.CreateSridParameter(OnSpatialReferenceAdded);
            SridConfig.Parameter.Description = "Optional spatial reference this correction source uses when active. If unspecified," +
                " or 4326:WGS84 is selected, then no real-time transformation is performed.";

            var configurations = new List<ReceiverConfiguration>()
            {
                ProfileEntryConfiguration,
                NtripConfiguration
            };

            AllConfigurations = configurations
                .Select(config =>
                {
                    ReceiverConfigurationViewModel receiverConfigurationViewModel =
                    new ReceiverConfigurationViewModel(receiver, config, configurationsNavigator);

                    // Only the NTRIP view model receives the SRID parameter; the profile-name view
                    // model keeps just its own parameters.
                    if (config == NtripConfiguration)
                    {
                        receiverConfigurationViewModel.AddParameter(SridConfig);
                    }
                    return receiverConfigurationViewModel;
                }).ToList();
        }

        /// <summary>
        /// Leaves SridConfig unchanged when the message is null, has no SRID, or names a projected
        /// coordinate system; in the last case it first shows the user an error.
        /// </summary>
        private Task OnSpatialReferenceAdded(SpatialReferenceSearchMessage? arg)
        {
            if (arg is not null)
            {
                if (arg.SelectedSrid.HasValue)
                {
                    if (arg.SelectedSystem is ProjNet.CoordinateSystems.ProjectedCoordinateSystem)
                    {
                        Mvvm.Core.Notification.UserNotification.ShowError(
                                message: "Are you sure you selected the right coordinate system?\n\nProjected coordinate systems are typically not used as the spatial reference frame for correction sources. They are typically based in a geographic or geocentric model.",
                                caption: "Are you sure?");
                        return Task.CompletedTask;
                    }
                    // Only a non-projected selection with an SRID reaches here, and it replaces
                    // the current value with a list item built from that SRID and its name.
                    SridConfig.Value = SpatialReferenceConfigurationViewModel.ToSridListItem((int)arg.SelectedSrid, arg.SelectedSridName);
                }
            }
            return Task.CompletedTask;
        }

        public IConfigurationsPageNavigator ConfigurationsNavigator { get; }
        public IGnssReceiver Receiver { get; }
        public NtripConfiguration NtripConfiguration { get; }
        public NtripProfileEntryConfiguration ProfileEntryConfiguration { get; }
        public IList<ReceiverConfigurationViewModel> AllConfigurations { get; }
        public ComboBoxParameterViewModel SridConfig { get; }
    }
}
