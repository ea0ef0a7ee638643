/*
 * Polls the receiver's GNSS system configuration with an empty payload and waits for the id reply
 * plus a standard acknowledgement. The reply has a four-byte header followed by one 8-byte block
 * per configured system. OnPayloadReceived sets the header properties and ConfigBlocks only after
 * both length checks pass. A rejected reply therefore leaves every property as it was, null on a
 * fresh command. Each block is logged at debug level as it is parsed.
 */
using System.Collections.Generic;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    public class PollGnssSystemConfigurationCommand : ConfigureUbloxCommand
    {
        public PollGnssSystemConfigurationCommand()
            : base(UbloxM8MessageIdentification.CfgGnssPollRequest, new byte[0], "POLL-GNSS")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        public byte? NumberOfTrackingChannelsAvailable { get; private set; }
        public byte? NumberOfTrackingChannelsToUse { get; private set; }
        public byte? NumberOfConfigurationBlocks { get; private set; }
        public byte? MessageVersion { get; private set; }
        public ICollection<GnssSystemConfigBlock> ConfigBlocks { get; private set; }

        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            if (receivedPayload == null || receivedPayload.Count < 4)
                return false;

            // The fourth byte is the block count, so a reply claiming 3 blocks must hold at least
            // 4 + 8 * 3 = 28 bytes.
            if (receivedPayload.Count < 4 + 8 * receivedPayload[3])
                return false;

            MessageVersion = receivedPayload[0];
            NumberOfTrackingChannelsAvailable = receivedPayload[1];
            NumberOfTrackingChannelsToUse = receivedPayload[2];
            NumberOfConfigurationBlocks = receivedPayload[3];

            var gnssConfigBlock = new List<GnssSystemConfigBlock>();
            for (var i = 0; i < NumberOfConfigurationBlocks.Value; i++)
            {
                // Block i starts at 4 + 8 * i and uses its offsets 0, 1 and 2. Any nonzero offset
                // 4 becomes the enable flag, and offset 6 is the last argument; offsets 3, 5 and 7
                // are skipped. For i = 1 the block's bytes are 12 to 19.
                var config = new GnssSystemConfigBlock(
                    receivedPayload[4 + 8 * i],
                    receivedPayload[5 + 8 * i],
                    receivedPayload[6 + 8 * i],
                    receivedPayload[8 + 8 * i] > 0,
                    receivedPayload[10 + 8 * i]);

                logger.DebugFormatted("GNSS system: {0} Max Ch: {1} Min Ch : {2} enabled: {3} mask: {4}", 
                    config.GnssId, 
                    config.MaxTrackingChannels,
                    config.ReservedTrackingChannels,
                    config.Enable,
                    config.SigCfgMask);

                gnssConfigBlock.Add(config);
            }
            // The list is assigned once, after every block is parsed, so a successful reply
            // replaces the whole collection.
            ConfigBlocks = gnssConfigBlock;
            return true;
        }
    }
}
