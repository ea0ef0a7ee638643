/*
 * Presents GNSS constellation enablement on a u-blox receiver as on/off checkboxes, one for each
 * GnssConstellations value except Galileo, BeiDou, IMES and QZSS. Refresh polls the receiver's
 * GNSS system configuration and ticks each checkbox whose matching config block is enabled. Save
 * polls again and sends a CFG-GNSS command holding only the blocks whose enabled state differs
 * from the receiver's. Each sent block takes its reserved channels, maximum channels and signal
 * mask from fixed per-constellation tables, while the overall channel count is copied from the
 * polled configuration. Both Refresh and Save cast the receiver to UbloxReceiver, so any other
 * receiver type fails with an InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Ublox.Ubx;
using Resources = GARRINIX.Properties.Resources;

// ReSharper disable once CheckNamespace

namespace GARRINIX.Devices.Ublox
{
    public class ConstellationConfiguration : ReceiverConfiguration
    {
        public ConstellationConfiguration() : base(UbloxConfigurationKeys.Constellation)
        {
            DisplayName = Resources.GnssConstellations;
            Description = Resources.GnssConstellationsDescription;

            // Every enum value is visited, so any value missing from GetDescription or
            // ConvertToDisplay throws ArgumentOutOfRangeException here in the constructor.
            IEnumerable<GnssConstellations> values = Enum.GetValues(typeof (GnssConstellations)).Cast<GnssConstellations>();
            foreach (GnssConstellations value in values)
            {
                // These four get no checkbox, so Refresh ignores their blocks and Save never sends
                // them.
                if (value == GnssConstellations.Galileo || value == GnssConstellations.BeiDou || value == GnssConstellations.Imes || value == GnssConstellations.Qzss)
                    continue;

                // The parameter ID is the enum value itself, which Refresh and Save compare
                // directly against each config block's GnssId.
                var parameter = new CheckboxConfigurationParameter<GnssConstellations>(
                    value,
                    ConvertToDisplay(value), 
                    false,
                    "ON",
                    "OFF")
                {
                    Description = GetDescription(value)
                };
                Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Returns the tooltip text, from resources for GPS, SBAS and GLONASS and from inline
        /// strings for the rest; any other value throws.
        /// </summary>
        private string GetDescription(GnssConstellations value)
        {
            switch (value)
            {
                case GnssConstellations.Gps:
                    return Resources.GpsDescription;
                case GnssConstellations.Sbas:
                    return Resources.SBASUbloxDescription;
                case GnssConstellations.Galileo:
                    return "Galileo is the global navigation satellite system (GNSS) that is currently being created by the European Union (EU) through the European Space Agency (ESA)";
                case GnssConstellations.BeiDou:
                    return "BeiDou is a GNSS operated by China.";
                case GnssConstellations.Imes:
                    return "The Indoor MEssaging System (IMES) is an extension to the QZSS specification.";
                case GnssConstellations.Qzss:
                    return "The Quasi Zenith Satellite System (QZSS) is a regional satellite augmentation system operated by Japan Aerospace Exploration Agency(JAXA).It is intended as an enhancement to GPS, to increase availability and positional accuracy.";
                case GnssConstellations.Glonass:
                    return Resources.GLONASSDescription;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }

        /// <summary>
        /// Returns the checkbox label, with the same split between resources and inline strings as
        /// GetDescription.
        /// </summary>
        private string ConvertToDisplay(GnssConstellations value)
        {
            switch (value)
            {
                case GnssConstellations.Gps:
                    return Resources.GPS;
                case GnssConstellations.Sbas:
                    return Resources.SBAS;
                case GnssConstellations.Galileo:
                    return "Galileo";
                case GnssConstellations.BeiDou:
                    return "BeiDou";
                case GnssConstellations.Imes:
                    return "IMES";
                case GnssConstellations.Qzss:
                    return "QZSS";
                case GnssConstellations.Glonass:
                    return Resources.GLONASS;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            // Clearing every box first means a constellation with no block in the reply shows as
            // off instead of keeping a stale tick.
            foreach (CheckboxConfigurationParameter parameter in Parameters.OfType<CheckboxConfigurationParameter>())
            {
                parameter.IsChecked = false;
            }
            var ublox = (UbloxReceiver) receiver;
            PollGnssSystemConfigurationCommand command = await ublox.RetrieveGnssConstellations();
            // A reply without blocks or without a block count is treated as a failed poll, and the
            // method leaves every box unchecked.
            if (command.ConfigBlocks == null || command.NumberOfConfigurationBlocks == null)
            {
                throw new ReceiverCommandFailedException(string.Format("Failed to refresh {0}", DisplayName), command);
            }
            foreach (GnssSystemConfigBlock block in command.ConfigBlocks)
            {
                // Blocks for constellations that have no checkbox find no parameter and are
                // skipped.
                CheckboxConfigurationParameter<GnssConstellations> parameter = Parameters.OfType<CheckboxConfigurationParameter<GnssConstellations>>().FirstOrDefault(c => c.ID == block.GnssId);
                if (parameter != null)
                {
                    parameter.IsChecked = block.Enable;
                }
            }
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            var ublox = (UbloxReceiver) receiver;
            // The current configuration is needed both to detect which constellations actually
            // change and to reuse its tracking-channel count in the outgoing command.
            PollGnssSystemConfigurationCommand existingConfig = await ublox.RetrieveGnssConstellations();
            if (existingConfig == null || existingConfig.NumberOfTrackingChannelsToUse == null)
            {
                throw new ReceiverCommandFailedException(string.Format("Failed to save {0} because existing GNSS configuration could not be retrieved", DisplayName), existingConfig);
            }

            var blocks = new List<GnssSystemConfigBlock>();
            // Example: GPS is ticked and its block is enabled, so it is skipped. SBAS is unticked
            // but its block is enabled, so it falls through and is sent with 1 reserved channel, 3
            // maximum channels, enable false and mask 0x1.
            foreach (CheckboxConfigurationParameter<GnssConstellations> parameter in Parameters.OfType<CheckboxConfigurationParameter<GnssConstellations>>())
            {
                if (!parameter.IsChecked)
                {
                    // An unticked constellation with no block in the receiver is already
                    // effectively off.
                    if (existingConfig.ConfigBlocks.All(b => b.GnssId != parameter.ID))
                    {
                        //not existing in GNSS config - no need to change it
                        continue;
                    }
                    GnssSystemConfigBlock existing = existingConfig.ConfigBlocks.FirstOrDefault(b => b.GnssId == parameter.ID);
                    if (existing.GnssId == parameter.ID && existing.Enable == false)
                    {
                        //existing in GNSS config and is already disabled - no need to change it
                        continue;
                    }
                }
                else
                {
                    // For a ticked constellation, a matching block that is already enabled means
                    // nothing needs to change.
                    GnssSystemConfigBlock non_matching = existingConfig.ConfigBlocks.FirstOrDefault(b => b.GnssId == parameter.ID);
                    if (non_matching.GnssId == parameter.ID && non_matching.Enable == true)
                    {
                        //existing in GNSS config and is already enabled - no need to change it
                        continue;
                    }

                }
                receiver.Logger.InfoFormatted("Changing GNSS system {0} to {1}", parameter.ID, parameter.IsChecked ? "ENABLED" : "DISABLED");
                // Each block is built from the fixed tables below, not from the values in the
                // polled block, so sending it also resets that constellation's channel limits and
                // mask.
                blocks.Add(new GnssSystemConfigBlock((byte) parameter.ID, GetMinTracking(parameter.ID), GetMaxTracking(parameter.ID), parameter.IsChecked,  GetSignalConfigurationMask(parameter.ID)));
            }

            // The first argument is the polled channel count. If nothing differs, the command
            // still goes out with zero blocks.
            var command = new GnssSystemConfigurationCommand((byte) existingConfig.NumberOfTrackingChannelsToUse, blocks.ToArray());
            await receiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
        }

        /// <summary>
        /// Gives the fixed signal configuration mask byte for each constellation: QZSS gets 0x05
        /// and every other listed value gets 0x1.
        /// </summary>
        private byte GetSignalConfigurationMask(GnssConstellations id)
        {
            switch (id)
            {
                case GnssConstellations.Gps:
                    return 0x1;
                case GnssConstellations.Sbas:
                    return 0x1;
                case GnssConstellations.Galileo:
                    return 0x1;
                case GnssConstellations.BeiDou:
                    return 0x1;
                case GnssConstellations.Imes:
                    return 0x1;
                case GnssConstellations.Qzss:
                    return 0x05;
                case GnssConstellations.Glonass:
                    return 0x01;
                default:
                    throw new ArgumentOutOfRangeException(nameof(id), id, null);
            }
        }

        /// <summary>
        /// Gives the fixed maximum tracking channels for each constellation, for example 16 for GPS
        /// and GLONASS and 3 for SBAS.
        /// </summary>
        private byte GetMaxTracking(GnssConstellations id)
        {
            switch (id)
            {
                case GnssConstellations.Gps:
                    return 16;
                case GnssConstellations.Sbas:
                    return 3;
                case GnssConstellations.Galileo:
                    return 4;
                case GnssConstellations.BeiDou:
                    return 16;
                case GnssConstellations.Imes:
                    return 5;
                case GnssConstellations.Qzss:
                    return 5;
                case GnssConstellations.Glonass:
                    return 16;
                default:
                    throw new ArgumentOutOfRangeException(nameof(id), id, null);
            }
        }

        /// <summary>
        /// Gives the fixed reserved (minimum) tracking channels for each constellation, for example
        /// 7 for GPS and GLONASS, 1 for SBAS and 0 for the constellations Save never sends.
        /// </summary>
        private byte GetMinTracking(GnssConstellations id)
        {
            switch (id)
            {
                case GnssConstellations.Gps:
                    return 7;
                case GnssConstellations.Sbas:
                    return 1;
                case GnssConstellations.Galileo:
                    return 0;
                case GnssConstellations.BeiDou:
                    return 7;
                case GnssConstellations.Imes:
                    return 0;
                case GnssConstellations.Qzss:
                    return 0;
                case GnssConstellations.Glonass:
                    return 7;
                default:
                    throw new ArgumentOutOfRangeException(nameof(id), id, null);
            }
        }
    }
}
