/*
 * Manages one checkbox per HemisphereNmeaSentences value. Refresh checks the sentences that the
 * JSHOW ASC entries show at a positive rate on the selected port. Save walks every parameter and
 * builds one command per talker variant. For each, InvalidateString decides whether to enable it,
 * disable it or do nothing, based on the box and on the GPS and multi-GNSS flags of the NmeaTalker
 * configuration. The cached active configuration is expired at the end so the next read sees the
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
	public class NmeaStringsConfiguration : ReceiverConfiguration
	{
		/// <summary>
		/// Cached enum values, used both to build the parameters and to match sentence names read
		/// from JSHOW.
		/// </summary>
		private readonly IEnumerable<HemisphereNmeaSentences> _values;

		public NmeaStringsConfiguration()
			: base(HemisphereConfigurations.NmeaStrings)
		{
			DisplayName = Resources.NMEASentences;
			Description = Resources.NMEASentencesDescription;


			_values = Enum.GetValues(typeof(HemisphereNmeaSentences)).Cast<HemisphereNmeaSentences>();

			foreach (HemisphereNmeaSentences message in _values)
			{
				Parameters.Add(new HemisphereNmeaSentenceParameter(this, message));
			}
		}

		public override async Task Save(IGnssReceiver receiver)
		{
			var hemisphere = (HemisphereReceiver)receiver;

			// Read once before any command is sent, so every decision compares against the
			// receiver state from before this Save.
			var enabled = await GetEnabledSentences(hemisphere).ConfigureAwait(false);

			var gnssConfiguration = (NmeaTalkerConfiguration)receiver.GetConfiguration(HemisphereConfigurations.NmeaTalker);


			foreach (HemisphereNmeaSentenceParameter item in Parameters.OfType<HemisphereNmeaSentenceParameter>())
			{
				switch (item.Message)
				{
					// D1 is sent once at rate One with the talker check forced on. The continue
					// skips the GP variant below.
					case HemisphereNmeaSentences.D1:
						var jd1Command = new JascD1Command(ReceiverUpdateRates.One);
						await InvalidateString(jd1Command, hemisphere, item, enabled, talkerEnabled: true).ConfigureAwait(false);
						continue;

					//If GPGSV is checked this means GSV should be enabled for all talkers
					case HemisphereNmeaSentences.Gsv:
						// GSV is handled for four talkers, each gated by the multi-GNSS flag, and
						// then also for GP below.
						var talkers = new[] { "GL", "GA", "GB", "GQ" };
						foreach (var talker in talkers)
						{
							var jCommand = new JascCommand(talker, item.Message.ToString().ToUpperInvariant());
							await InvalidateString(jCommand, hemisphere, item, enabled, gnssConfiguration.IsMultiGnssEnabled).ConfigureAwait(false);
						}
						break;

					//If GPGGA or GPRMC is checked, this this configuration should be used for talker 'GN'
					default:
						var jAnyTalkerCommand = new JascCommand("GN", item.Message.ToString().ToUpperInvariant());
						await InvalidateString(jAnyTalkerCommand, hemisphere, item, enabled, gnssConfiguration.IsMultiGnssEnabled).ConfigureAwait(false);

						break;
				}

				// Every sentence except D1 also gets a GP variant, gated by the GPS flag.
				var jCommandGps = new JascCommand("GP", item.Message.ToString().ToUpperInvariant());
				var talkerEnabled = gnssConfiguration.IsGpsEnabled;

				// If the box is checked but both talker flags are false, the GP variant is enabled
				// anyway.
				if (item.IsChecked && !gnssConfiguration.IsGpsEnabled && !gnssConfiguration.IsMultiGnssEnabled)
				{
					//if no talkers are enabled but this is checked - default to gps
					talkerEnabled = true;
				}

				await InvalidateString(jCommandGps, hemisphere, item, enabled, talkerEnabled);
			}

			hemisphere.ExpireActiveConfiguration();

		}

		/// <summary>
		/// A checked box with an allowed talker enables the command. Otherwise a disable is sent
		/// only if the receiver currently has the sentence, and if not, the state is just logged.
		/// Membership is tracked per sentence, not per talker, so once any variant is active, each
		/// disallowed variant gets a disable.
		/// </summary>
		private async Task InvalidateString(JascCommand command, HemisphereReceiver hemisphere, HemisphereNmeaSentenceParameter item, ICollection<HemisphereNmeaSentenceParameter> enabled,bool talkerEnabled)
		{
			if (item.IsChecked && talkerEnabled)
			{
				await EnableString(hemisphere, command, item).ConfigureAwait(false);
			}
			else if ((!item.IsChecked || !talkerEnabled) && enabled.Contains(item))
			{
				hemisphere.Logger.InfoFormatted("Disabling {0}", command.AsciiCommand.Trim());
				// Disabling is done by setting the output rate to zero.
				command.AtRate(ReceiverUpdateRates.Zero);
				await hemisphere.SendConfigurationCommand(command).ConfigureAwait(false);
			}
			else
			{
				hemisphere.Logger.Debug(command.AsciiCommand.Trim() + " is already disabled");
			}
		}

		private static async Task EnableString(HemisphereReceiver hemisphere, JascCommand command, HemisphereNmeaSentenceParameter item)
		{
			// A zero target rate is raised to One on the receiver itself, so enabling never
			// requests a zero rate.
			if (hemisphere.TargetUpdateRate == ReceiverUpdateRates.Zero)
			{
				hemisphere.TargetUpdateRate = ReceiverUpdateRates.One;
			}

			// The requested rate is capped by GetMaxAllowedRate for this command id. The log line
			// below reports the target rate, not the capped rate.
			command.AtRate(UpdateRateConfiguration.GetMaxAllowedRate(command.CommandId, hemisphere, hemisphere.TargetUpdateRate));

			hemisphere.Logger.InfoFormatted("Enabling {0} at {1}", item.Message, hemisphere.TargetUpdateRate);
			await hemisphere.SendConfigurationCommand(command).ConfigureAwait(false);
		}

		public override async Task Refresh(IGnssReceiver receiver)
		{
			var hemisphere = (HemisphereReceiver)receiver;
			// Null when the active configuration could not be read.
			var configuration = await hemisphere.GetValidActiveConfiguration(returnNullIfFailed: true);

			if (configuration == null)
			{
				// The configuration is marked disabled and the boxes are left as they were.
				IsEnabled = false;
				return;
			}
			
			IsEnabled = true;

			var enabled = await GetEnabledSentences(hemisphere).ConfigureAwait(false);

			foreach (var item in Parameters.OfType<HemisphereNmeaSentenceParameter>())
			{
				item.IsChecked = enabled.Contains(item);
			}
		}

		private async Task<List<HemisphereNmeaSentenceParameter>> GetEnabledSentences(HemisphereReceiver hemisphere)
		{
			// Called without returnNullIfFailed. The response is walked as entries keyed by JSHOW
			// type, each holding a list of replies.
			var configuration = (await hemisphere.GetValidActiveConfiguration()).Response;
			var selectedParameters = new List<HemisphereNmeaSentenceParameter>();

			// Only replies for the port returned by GetOtherPortString for the connected port are
			// counted.
			var selectedPort = hemisphere.PortToConfigure.GetOtherPortString(hemisphere.ConnectedPort);

			foreach (var entry in configuration)
			{
				if (entry.Key == JshowCommand.JshowType.Asc)
				{
					// Keeps replies with at least two fields whose rate in field 1 is above zero
					// and that come from the selected port. Field 0 is wrapped as "$field," to
					// extract its message name, matched case-insensitively against each enum name,
					// and mapped to its parameter. The same sentence from several talkers is added
					// more than once.
					selectedParameters.AddRange(entry.Value
						.Where(reply => reply.Data.Count >= 2)
						.Select(reply => new {
							reply,
							updateRate = ParseUpdateRateFromJshowJascResponse(hemisphere.Logger, reply)
						})
						.Select(a => new {
							a,
							isSelectedPort = hemisphere.IsJshowDataFromSelectedPort(a.reply, selectedPort)
						})
						.Where(a => a.a.updateRate > 0 && a.isSelectedPort)
						.Select(a => a.a.reply.Data[0])
						.Select(activeString => NmeaString.GetMessage($"${activeString},".AsSpan()).ToString())
						.SelectMany(message => _values, (message, sentence) => new { message, sentence })
						.Where(a => a.message.ToUpperInvariant() == a.sentence.ToString().ToUpperInvariant())
						.Select(a => Parameters.OfType<HemisphereNmeaSentenceParameter>().FirstOrDefault(p => p.Message == a.sentence)));
				}
			}

			return selectedParameters;
		}

		private static double ParseUpdateRateFromJshowJascResponse(ILogger logger, JshowResponse reply)
		{
			string value = reply.Data[1];
			// The rate is parsed with the invariant culture, so "0.5" gives 0.5 and counts as
			// enabled. A failure logs an error and returns 0, which the caller's positive-rate
			// filter drops.
			if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double updateRate))
			{
				return updateRate;
			}
			logger.Error("Failed to parse update rate from JSHOW response: " + reply.Data[0] + " " + reply.Data[1]);
			return 0;
		}
	}
}
