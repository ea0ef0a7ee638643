/*
 * Keeps two checkbox parameters, one for the GPS talker and one for multi-GNSS talkers, in step
 * with a Hemisphere receiver. Refresh reads the receiver's active configuration and checks the
 * subscription to decide whether multi-GNSS may be enabled. It then ticks each box only if an ASC
 * line for the port being configured uses a matching talker. Save first saves the NMEA strings
 * configuration, then ConfigureJSignal refreshes again, excludes all signals and re-includes the
 * signal sets for the ticked boxes, choosing sets by receiver model. IsGpsEnabled and
 * IsMultiGnssEnabled read the checkbox state, so they reflect whatever Refresh last set.
 */
using LorroMex.Logging;
using GARRINIX.Nmea;
using GARRINIX.Properties;
using System;
using GARRINIX.Devices.Configurations;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Hemisphere
{
	public class NmeaTalkerConfiguration : ReceiverConfiguration
	{
		public NmeaTalkerConfiguration() : base(HemisphereConfigurations.NmeaTalker)
		{
			DisplayName = Resources.NmeaTalkerId;
			Description = Resources.NmeaTalkerIdDescription;
            this.GpParameter = new NmeaTalkerParameter(NmeaTalker.Gp);
            this.GnParameter = new NmeaTalkerParameter(NmeaTalker.Gn);
            this.Parameters.Add(this.GpParameter);
            this.Parameters.Add(this.GnParameter);
		}

		public NmeaTalkerParameter GnParameter { get; }

		public NmeaTalkerParameter GpParameter { get; }

		public bool IsGpsEnabled => this.GpParameter.IsChecked;

		public bool IsMultiGnssEnabled => this.GnParameter.IsChecked;
        
        /// <summary>
        /// Refresh runs first and rewrites both checkboxes from the receiver, so the signal sets
        /// chosen below follow what the receiver reports at this point, not edits held only in
        /// memory.
        /// </summary>
        public async Task ConfigureJSignal(IGnssReceiver receiver)
        {
            await Refresh(receiver).ConfigureAwait(false);

            // All signals are excluded first so the include commands below start from nothing; if
            // neither box ends up ticked, no include is sent and everything stays excluded.
            await receiver.SendCommandWithSilentFailure(JSignalCommand.WithExclude(JSignalCommand.JSignals.All)).ConfigureAwait(false);

            // Only the exact model strings GNS3S and GNS3M get their own signal sets; any other
            // model, including null, uses the legacy sets.
            switch (receiver.ReceiverModel)
            {
                case "GNS3S":
                    await SetGns3SingleFrequencySignal(receiver).ConfigureAwait(false);
                    break;
                case "GNS3M":
                    await SetGns3MultiFrequencySignal(receiver).ConfigureAwait(false);
                    break;
                default:
                    await SetLegacyGnsjSignal(receiver).ConfigureAwait(false);
                    break;
            }
        }

		/// <summary>
		/// An ASC line whose first field starts with one of these prefixes counts as multi-GNSS
		/// output.
		/// </summary>
		public static readonly List<string> MultiGnssTalkers = new List<string> {"GN", "GL", "GB", "GA"};

		public override async Task Refresh(IGnssReceiver receiver)
		{
            // The cast throws InvalidCastException for any receiver that is not a
            // HemisphereReceiver.
            var hemisphere = (HemisphereReceiver) receiver;
            var jshow = await hemisphere.GetValidActiveConfiguration().ConfigureAwait(false);
            // With no valid active configuration, both checkboxes keep their current values.
            if (jshow == null)
            {
                receiver.Logger.Warn("Failed to refresh nmea talker configuration because jshow command did not reply");
                return;
            }

            // Multi-GNSS is allowed when the subscription carries the MultiConstellation flag, or
            // when no subscription is known at all.
            var canConfigureMultiGnss = false;
            if (hemisphere.ActiveSubscription != null)
            {
                var features = hemisphere.ActiveSubscription.GetFeatureSubscriptions();
                if (features.HasFlag(SubscriptionFeatures.MultiConstellation))
                {
                    canConfigureMultiGnss = true;
                }
            }
            else
            {
                receiver.Logger.Warn("Could not determine active subscription info, showing GLONASS option anyway");
                canConfigureMultiGnss = true;
            }
            
            // This lock is partly undone at the end if the receiver already outputs multi-GNSS
            // talkers.
            if (!canConfigureMultiGnss)
            {
                this.GnParameter.IsChecked = false;
                this.GnParameter.IsEditable = false;
            }

            // Nmea output is disabled if no configurations exists
            if (!jshow.Response.ContainsKey(JshowCommand.JshowType.Asc))
            {
                foreach (var nmeaTalkerParameter in this.Parameters.OfType<NmeaTalkerParameter>())
                {
                    nmeaTalkerParameter.IsChecked = false;
                }
                return;
            }

            var lines = jshow.Response[JshowCommand.JshowType.Asc];

            var identifiedGps = false;
            var identifiedMultiGnss = false;

            if (!hemisphere.IsConfiguringConnectedPort)
            {
                await Task.Delay(10).ConfigureAwait(false);
            }

            // When the port being configured is neither the connected port nor PORTU, and the
            // connected port is not PORTU, its ASC lines are matched against the label OTHER
            // instead of the port name.
            var otherPort = hemisphere.PortToConfigure.GetOtherPortString(hemisphere.ConnectedPort);
            foreach (var jshowResponse in lines)
            {
                if (jshowResponse.Data.Count <= 0)
                {
                    continue;
                }

                var data = jshowResponse.Data[0];
                var fromSelectedPort = PortEnumExtensions.IsJshowDataFromSelectedPort(hemisphere, jshowResponse, otherPort);

                if (!fromSelectedPort)
                {
                    continue;
                }

                // GP may appear anywhere in the first field, while multi-GNSS talkers must be a
                // prefix; the else means a field containing GP never also counts as multi-GNSS.
                // Example: GPGGA ticks GPS, GNGSA ticks multi-GNSS.
                if (data.Contains("GP"))
                {
                    this.GpParameter.IsChecked = true;
                    identifiedGps = true;
                }
                else if (MultiGnssTalkers.Any(x => data.StartsWith(x)))
                {
                    identifiedMultiGnss = true;
                    this.GnParameter.IsChecked = true;
                }

                // Boxes are only set to true inside the loop, so stopping once both talkers are
                // found skips nothing.
                if (identifiedGps && identifiedMultiGnss)
                {
                    break;
                }
            }

            // A box with no matching ASC line is cleared, so a tick left over from earlier state
            // does not survive.
            if (!identifiedGps)
            {
                this.GpParameter.IsChecked = false;
            }

            if (!identifiedMultiGnss)
            {
                this.GnParameter.IsChecked = false;
            }
            else if (!canConfigureMultiGnss)
            {
                receiver.Logger.Warn("Subscription states there is no Glonass, but there are Glonass messages enabled");
                if (this.GnParameter != null)
                {
                    this.GnParameter.IsEditable = true;
                }
            }
        }

		/// <summary>
		/// Order matters: ConfigureJSignal refreshes from the receiver, so running it after the
		/// NMEA strings save makes the signal sets follow the receiver state after that save.
		/// </summary>
		public override async Task Save(IGnssReceiver receiver)
		{
			var configuration = receiver.GetConfiguration(HemisphereConfigurations.NmeaStrings);

			await configuration.Save(receiver).ConfigureAwait(false);
			await ConfigureJSignal(receiver).ConfigureAwait(false);
		}

		/// <summary>
		/// Includes the GNS3M GPS set, the multi-GNSS set, or both joined into one command, to
		/// match the two flags; with both off, nothing is sent.
		/// </summary>
		private async Task SetGns3MultiFrequencySignal(IGnssReceiver receiver)
		{
			if (IsGpsEnabled)
			{
				if (IsMultiGnssEnabled)
				{
					await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(JSignalConfigurations.GNS3MGpsSignals.Concat(JSignalConfigurations.GNS3MMultiGnssSignals).ToArray()));
				}
				else
				{
					await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(JSignalConfigurations.GNS3MGpsSignals));
				}
			} 
			else if (IsMultiGnssEnabled)
			{
				await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(JSignalConfigurations.GNS3MMultiGnssSignals));
			}
		}

		/// <summary>
		/// Same choice as the GNS3M method, using the GNS3S signal sets.
		/// </summary>
		private async Task SetGns3SingleFrequencySignal(IGnssReceiver receiver)
		{
			if (IsGpsEnabled)
			{
				if (IsMultiGnssEnabled)
				{
					await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(JSignalConfigurations.GNS3SGpsSignals.Concat(JSignalConfigurations.GNS3SMultiGnssSignals).ToArray())).ConfigureAwait(false);
				}
				else
				{
					await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(JSignalConfigurations.GNS3SGpsSignals)).ConfigureAwait(false);
				}
			} 
			else if (IsMultiGnssEnabled)
			{
				await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(JSignalConfigurations.GNS3SMultiGnssSignals)).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Same choice again, using the legacy signal sets for any other model.
		/// </summary>
		private async Task SetLegacyGnsjSignal(IGnssReceiver receiver)
		{
			if (IsGpsEnabled)
			{
				if (IsMultiGnssEnabled)
				{
					await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(JSignalConfigurations.GNSLegacyGpsSignals.Concat(JSignalConfigurations.GNSLegacyMultiGnssSignals).ToArray())).ConfigureAwait(false);
				}
				else
				{
					await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(JSignalConfigurations.GNSLegacyGpsSignals)).ConfigureAwait(false);
				}
			}
			else if (IsMultiGnssEnabled)
			{
				await receiver.SendCommandWithSilentFailure(JSignalCommand.WithInclude(JSignalConfigurations.GNSLegacyMultiGnssSignals)).ConfigureAwait(false);
			}
		}
	}
}
