/*
 * Offers one checkbox parameter for each of six chosen JMode values. Refresh reads the enabled
 * modes from the cached active configuration and checks the matching boxes. Save compares each box
 * with the receiver's enabled modes. It sends a JModeCommand to enable a mode, or its AsDisabled
 * form to disable one, only where the two differ. Afterwards it expires the cache so the next
 * Refresh reads the new state.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Hemisphere
{
	internal class ModeConfiguration : ReceiverConfiguration
	{
		public ModeConfiguration()
			: base(HemisphereConfigurations.Mode)
		{
			DisplayName = Resources.ReceiverMode;
			Description = Resources.ReceiverModeDescription;

			var modes = Enum.GetValues(typeof(JMode)).Cast<JMode>();
			foreach (JMode mode in modes)
			{
				// Any JMode value not listed below gets no parameter and cannot be changed here.
				switch (mode)
				{
					case JMode.GpsOnly:
					case JMode.Mixed:
					case JMode.NullNmea:
					case JMode.SbasR:
					case JMode.SureTrack:
					case JMode.Tunnel:
						Parameters.Add(new JModeParameter(mode));
						break;
				}
			}
		}

		public override async Task Refresh(IGnssReceiver receiver)
		{
			var hemisphere = (HemisphereReceiver)receiver;
			var configuration = await hemisphere.GetValidActiveConfiguration().ConfigureAwait(false);

			if (configuration == null)
			{
				receiver.Logger.Warn("Failed to refresh receiver mode");
				return;
			}
			
			var modes = await configuration.GetEnabledModes(receiver).ConfigureAwait(false);

			// When no mode list can be read, all boxes are cleared rather than left showing old
			// states.
			if (modes == null)
			{
				foreach (var parameter in Parameters.OfType<JModeParameter>())
				{
					parameter.IsChecked = false;
				}

				receiver.Logger.WarnFormatted("No modes were not found in {0}", configuration);
				return;
			}


			foreach (var parameter in Parameters.OfType<JModeParameter>())
			{
				parameter.IsChecked = modes.Contains(parameter.Value);
			}
		}

		public override async Task Save(IGnssReceiver receiver)
		{
			var hemisphere = (HemisphereReceiver)receiver;

			var configuration = await hemisphere.GetValidActiveConfiguration().ConfigureAwait(false);
			// A null mode list is treated as nothing enabled. Every checked mode is then sent as
			// an enable, and no disable is sent.
			var modes = await configuration.GetEnabledModes(receiver).ConfigureAwait(false) ?? Array.Empty<JMode>();

			foreach (var parameter in Parameters.OfType<JModeParameter>())
			{
				// Built once per parameter and sent either as an enable or, through AsDisabled, as
				// a disable.
				var jModeCommand = new JModeCommand(parameter.Value);
				if (parameter.IsChecked)
				{
					if (!modes.Contains(parameter.Value))
					{
						receiver.Logger.InfoFormatted("Enabling {0}", parameter.Value);
						await receiver.SendCommandWithSilentFailure(jModeCommand).ConfigureAwait(false);
					}
				}
				else
				{
					if (modes.Contains(parameter.Value))
					{
						receiver.Logger.DebugFormatted("Disabling {0}", parameter.Value);
						await receiver.SendCommandWithSilentFailure(jModeCommand.AsDisabled()).ConfigureAwait(false);
					}
				}
			}

			// Expiring the cache makes the next Refresh re-read the modes this Save just changed.
			hemisphere.ExpireActiveConfiguration();
		}
	}
}
