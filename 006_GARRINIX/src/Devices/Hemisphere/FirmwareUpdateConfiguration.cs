/*
 * Shows the receiver's firmware version as a read-only value and runs a firmware update when the
 * update parameter raises its request event. Refresh stores the receiver and reads the version
 * with a BuildCommand. The update handler then uses that stored receiver, so Refresh must have run
 * first. During an update, progress events are logged and passed on to the parameter. A successful
 * update is followed by a short pause and a fresh version read, while errors are logged and
 * reported to the parameter.
 */
using System;
using System.IO;
using System.Resources;
using System.Threading.Tasks;
using LorroMex;
using Galsanex.Model;
using LorroMex.IO;
using DorneBex.Core.Units;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere.PELNERO;

namespace GARRINIX.Devices.Hemisphere
{
    public class FirmwareUpdateConfiguration : ReceiverConfiguration
	{
		private readonly FirmwareUpdateConfigurationParameter _updaterParameter;
		private readonly StringConfigurationParameter _versionParameter;

		/// <summary>
		/// This is set only by Refresh; UpdateFirmware and the progress handler both read it.
		/// </summary>
		private IGnssReceiver _receiver;

		public FirmwareUpdateConfiguration()
		: base(HemisphereConfigurations.FirmwareUpdate)
		{
			DisplayName = "Firmware Update";
			Description = "Update the firmware on the receiver.";

			_versionParameter = new StringConfigurationParameter("Firmware Version")
			{
				IsEditable = false
			};
			_updaterParameter = new FirmwareUpdateConfigurationParameter();
			_updaterParameter.UpdateRequested += UpdaterParameterOnUpdateRequested;

			Parameters.Add(_versionParameter);
			Parameters.Add(_updaterParameter);
		}

		public override async Task Refresh(IGnssReceiver receiver)
		{
			_receiver = receiver;

			// The value is the version text returned by the receiver; the command is retried once on
			// failure.
			_versionParameter.SetValue(new UnitValue(await FetchFirmwareVersion(receiver, true), Unit.None));
		}

        private async Task<string> FetchFirmwareVersion(IGnssReceiver receiver, bool allowRetry = true)
        {
            var command = new BuildCommand();

            // The retry count is 1 when retry is allowed and 0 otherwise. The lambda builds the
            // exception reported when the version cannot be read.
            await receiver.SendCommandWithRetry(command, allowRetry ? 1 : 0, (_, exception) =>
                new ReceiverCommandFailedException("The firmware version could not be determined", exception, command));

            // After the reply is parsed, Value holds the version text.
            return command.Value;
        }

		private async Task UpdateFirmware(string file)
		{
            // The cast requires a HemisphereReceiver, and the updater is disposed after both
            // success and error.
            using (var updater = new GeodeFirmwareUpdateHost((HemisphereReceiver)_receiver))
            {
                updater.ProgressChanged += UpdaterOnProgressChanged;

                _updaterParameter.NotifyUpdateStarted();

                try
                {
                    await updater.Update(file);

                    _updaterParameter.NotifyUpdateComplete();

                    // This is a short pause before the version is read again from the updated
                    // receiver.
                    await Task.Delay(250).ConfigureAwait(false);

                    await Refresh(_receiver).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _receiver.Logger.Error("An error occurred during the firmware update process.", ex);
                    _updaterParameter.NotifyUpdateError(ex);
                }
            }
        }

		private void UpdaterOnProgressChanged(object sender, ProgressEventArgs e)
		{
			_receiver.Logger.Debug($"Firmware update progress: {e.CurrentWork}/{e.TotalWork} {e.Status}");

			_updaterParameter.UpdateProgress(e);
		}

		/// <summary>
		/// This is an async void event handler; failures from the update and the refresh are caught
		/// inside UpdateFirmware's try block.
		/// </summary>
		private async void UpdaterParameterOnUpdateRequested(object sender, FirmwareUpdateRequestedEventArgs e)
		{
			await UpdateFirmware(e.File);
		}
	}
}
