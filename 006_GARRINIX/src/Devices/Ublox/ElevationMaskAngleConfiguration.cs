/*
 * Holds the minimum satellite elevation as a single numeric parameter that starts at 5 and is
 * limited to 0 through 60. Refresh reads it from the polled navigation engine settings, and Save
 * writes it back through a navigation engine settings command that sets only the elevation field.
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
	/// Specifies the minimum elevation to consider a satellite for position calculation.
	/// </summary>
	public class ElevationMaskAngleConfiguration : ReceiverConfiguration
    {
        public ElevationMaskAngleConfiguration() : base(UbloxConfigurationKeys.MaskAngle)
        {
            DisplayName = Resources.ElevationMaskAngle;
            Description = Resources.ElevationMaskAngleDescription;
            MaskAngleParameter = new NumericConfigurationParameter(5, null, null)
            {
                MinValue = 0,
                MaxValue = 60
            };

            Parameters.Add(MaskAngleParameter);
		}

        public NumericConfigurationParameter MaskAngleParameter { get; }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            var ublox = (UbloxReceiver) receiver;
            PollNavigationEngineSettingsCommand command = await ublox.RetrieveEngineSettings();
            // A null elevation means the poll reply lacked the field, so the refresh fails instead
            // of keeping the old value.
            if (command.MinElevation == null)
            {
                throw new ReceiverCommandFailedException("Failed to refresh elevation mask", command);
            }
            MaskAngleParameter.Value = command.MinElevation.Value;
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            // Only the third argument is set; nulls leave the other engine settings out of the
            // command. The 0 to 60 range fits in sbyte.
            var command = new NavigationEngineSettingsCommand(null, null, (sbyte?) MaskAngleParameter.Value, null, null);
            await receiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
        }
    }
}
