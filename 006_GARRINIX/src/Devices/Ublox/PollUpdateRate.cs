/*
 * Polls the measurement rate setting. It stores the first little-endian 16-bit value of a reply
 * that must be at least six bytes long.
 */
using System.Collections.Generic;
using LorroMex;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    public class PollUpdateRate : ConfigureUbloxCommand
    {
        public PollUpdateRate()
            : base(UbloxM8MessageIdentification.CfgRateRequest, new byte[0], "POLL-CFG-RATE")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        public ushort? MeasurementRate { get; private set; }

        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            if (receivedPayload.Count < 6) return false;
            // Only bytes 0 and 1 are read, so bytes 0xE8, 0x03 give 1000.
            MeasurementRate = EndianAwareBitConverter.ToUInt16(receivedPayload.ToArray(), 0,  Endianness.LittleEndian);

            return true;
        }
    }
}
