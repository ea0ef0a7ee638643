/*
 * Exposes the receiver mask angle as one numeric parameter limited to 0–59 degrees. Refresh reads
 * the mask from the cached active configuration. Save sends JMask only when the value differs or
 * the current value is unknown, then expires the cache so the next read fetches fresh state.
 */
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Properties;
using DorneBex.Core.Units;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
	internal class MaskAngleConfiguration : ReceiverConfiguration
	{
		public MaskAngleConfiguration()
			: base(HemisphereConfigurations.Mask)
		{
			DisplayName = Resources.MaskAngle;
			Description = Resources.MaskAngleDescription;

			Parameters.Add(new NumericConfigurationParameter(5)
			{
				MinValue = 0,
				MaxValue = 59,
				ImperialUnits = Unit.Degrees,
				MetricUnits = Unit.Degrees
			});
		}

		public override async Task Refresh(IGnssReceiver receiver)
		{
			var hemisphere = (HemisphereReceiver)receiver;
			var jshowCommand = await hemisphere.GetValidActiveConfiguration();

			// A missing configuration, response or mask leaves the parameter value untouched and
			// logs a warning.
			var mask = jshowCommand?.Response?.GetMask();

			var maskParameter = (NumericConfigurationParameter)Parameters.First();
			if (mask != null)
			{
				maskParameter.Value = mask.Value;
			}
			else
			{
				receiver.Logger.Warn("Failed to determine mask angle");
			}
		}

		public override async Task Save(IGnssReceiver receiver)
		{
			var hemisphere = (HemisphereReceiver)receiver;

			var jshowCommand = await hemisphere.GetValidActiveConfiguration().ConfigureAwait(false);

			int? mask = null;
			// An expired cached configuration counts as unknown, which forces the command to be
			// sent.
			if (jshowCommand != null && !jshowCommand.Expired)
			{
				mask = jshowCommand.Response.GetMask();
			}

			var maskParameter = (NumericConfigurationParameter)Parameters.First();

			// If the receiver reports 10 and the parameter is 10, nothing is sent; if the
			// parameter is 15, JMask 15 is sent.
			if (mask == null || maskParameter.Value != mask)
			{
				await receiver.SendCommandWithSilentFailure(HemisphereCommands.JMask.WithValue(maskParameter.Value)).ConfigureAwait(false);
			}

			// The cache is expired even when no command was sent.
			hemisphere?.ExpireActiveConfiguration();
		}
	}
}
