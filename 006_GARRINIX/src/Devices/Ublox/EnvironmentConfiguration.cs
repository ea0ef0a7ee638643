/*
 * Holds the receiver's dynamic platform model as a single pick list. Refresh polls the navigation
 * engine settings and selects the reported model, and Save sends a navigation engine settings
 * command carrying only the selected model.
 */
using System.Threading.Tasks;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Ublox.Ubx;
using Resources = GARRINIX.Properties.Resources;

// ReSharper disable once CheckNamespace

namespace GARRINIX.Devices.Ublox
{
	/// <summary>
	/// Specifies the environment for the receiver to ensure optimal performance in a user's environment.
	/// </summary>
	internal class EnvironmentConfiguration : ReceiverConfiguration
    {
        public EnvironmentConfiguration() : base(UbloxConfigurationKeys.Environment)
        {
            DisplayName = Resources.Environment;
            Description = Resources.EnvironmentDescription;
            // The pick list is given this configuration as its owner and is also the only entry in
            // Parameters.
            PickList = new UbloxPlatformPickList(this);
            Parameters.Add(PickList);
        }

        public UbloxPlatformPickList PickList { get; }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            var ublox = (UbloxReceiver) receiver;
            PollNavigationEngineSettingsCommand command = await ublox.RetrieveEngineSettings().ConfigureAwait(false);
            // A missing dynamic model in the reply fails the refresh and leaves the current
            // selection untouched.
            if (command.DynModel == null)
            {
                throw new ReceiverCommandFailedException(Resources.FailedToRefreshEnvironment, command);
            }
            UbloxPlatform platform = command.DynModel.Value;
            PickList.Select(platform);
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            // With no selection, Save only logs a warning and returns without sending anything to
            // the receiver.
            if (PickList.SelectedItem == null || PickList.SelectedItem.Item == null)
            {
                receiver.Logger.Warn("Failed to save environment setting because it was not selected");
                return;
            }
            // Only the first argument, the platform, is set; the remaining engine settings are
            // passed as null.
            var command = new NavigationEngineSettingsCommand((UbloxPlatform) PickList.SelectedItem.Item, null, null, null, null);
            await receiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
        }
    }
}
