/*
 * Gives the user one checkbox per NMEA message type and keeps those boxes in step with the
 * receiver's per-port output rates. Each parameter is stored both in a private lookup keyed by
 * message and in the inherited Parameters list. Refresh polls each message's rate, and Save writes
 * a rate of 1 or 0 back for every message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
	internal class NmeaMessageConfiguration : ReceiverConfiguration
	{
		/// <summary>
		/// Keyed by message so that Refresh can pair each poll command with the parameter it
		/// updates.
		/// </summary>
		private readonly Dictionary<UbloxNmeaMessages, UbloxNmeaMessageParameter> _parameters = new Dictionary<UbloxNmeaMessages, UbloxNmeaMessageParameter>();

		public NmeaMessageConfiguration()
			: base(UbloxConfigurationKeys.NmeaMessages)
		{
			DisplayName = Resources.NMEAMessages;
			Description = Resources.NMEAMessagesDescription + Resources.SensorDriverNmeaMessagesNote;

			var messages = ((IEnumerable<UbloxNmeaMessages>)System.Enum.GetValues(typeof(UbloxNmeaMessages))).Cast<UbloxNmeaMessages>();
			foreach (var value in messages)
			{
				// These six values get no parameter, so Refresh and Save never poll or set their
				// rates.
				if (value == UbloxNmeaMessages.Gbq)
					continue;
				if (value == UbloxNmeaMessages.Glq)
					continue;
				if (value == UbloxNmeaMessages.Gnq)
					continue;
				if (value == UbloxNmeaMessages.Gpq)
					continue;
				if (value == UbloxNmeaMessages.Vlw)
					continue;
				if (value == UbloxNmeaMessages.Txt)
					continue;

				var parameter = new UbloxNmeaMessageParameter(value);
				_parameters.Add(value, parameter);
				Parameters.Add(parameter);
			}
		}

		public override async Task Refresh(IGnssReceiver receiver)
		{
			var ublox = (UbloxReceiver)receiver;
			if (!ublox.ActivePortId.HasValue)
			{
				receiver.Logger.Warn("Active port ID could not be determined.  Re-requesting");
				var pollPortCmd = new PollPortConfigCommand();
				await receiver.SendCommandWithSilentFailure(pollPortCmd).ConfigureAwait(false);
				// If the poll fails silently, PortID may still be unset, and the fallback port
				// below is then used.
				ublox.ActivePortId = pollPortCmd.PortID;
			}

			foreach (var messageParameter in _parameters)
			{
				var cmd = new PollMessageConfigCommand(messageParameter.Key);
				await receiver.SendCommandWithSilentFailure(cmd).ConfigureAwait(false);
				// Port 3 is used while the active port is unknown. The count check skips replies
				// whose rate list is too short, and such a box keeps its previous state.
				if (cmd.PortSendRates != null && (ublox.ActivePortId ?? 3) < cmd.PortSendRates.Count())
					messageParameter.Value.IsChecked = cmd.PortSendRates[ublox.ActivePortId ?? 3] > 0;
			}
		}

		public override async Task Save(IGnssReceiver receiver)
		{
			foreach (var parameter in _parameters.Values)
			{
				// Only false writes rate 0; any other value, including null, enables the message
				// at rate 1.
				var cmd = new SetMessageRateCommand(parameter.Message, (byte)(parameter.IsChecked != false ? 1 : 0));
				await receiver.SendCommand(cmd,
										   (command, exception) =>
											   new
												   ConfigurationWarningException(
												   string.Format(Resources.FailedToSaveUpdateRate, parameter.DisplayName),
												   string.Format(Resources.FailedToSetUpdateRate, parameter.DisplayName))).ConfigureAwait(false);
				receiver.Logger.InfoFormatted("Setting {0} message enabled: {1}", parameter.Message, parameter.IsChecked);
			}
		}
	}
}
