/*
 * Polls a port configuration with an empty payload and decodes a reply of at least 20 bytes into
 * nullable fields. All multi-byte fields are read little-endian from a single array copy.
 */
using System.Collections.Generic;
using LorroMex;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    public class PollPortConfigCommand : ConfigureUbloxCommand
    {
        public const byte CfgPrtId = 0x00;

        public PollPortConfigCommand()
            : base(CfgPrtId, new byte[0], "POLL-PRT")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        public byte? PortID { get; private set; }
        public short? TxReady { get; private set; }
        public int? BaudRate { get; private set; }
        public InProtoMask? InProtoMask { get; private set; }
        public OutPortProtoMask? OutProtoMask { get; private set; }

        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            if (receivedPayload == null || receivedPayload.Count < 20)
                return false;

            var raw = receivedPayload.ToArray();

            PortID = receivedPayload[0];
            // Offset 1 and offsets 4 to 7 are skipped. The baud rate comes from offsets 8 to 11,
            // so bytes 0x00, 0xC2, 0x01, 0x00 there give 115200.
            TxReady = EndianAwareBitConverter.ToInt16(raw, 2, Endianness.LittleEndian);
            BaudRate = EndianAwareBitConverter.ToInt32(raw, 8, Endianness.LittleEndian);
            // Both protocol masks are read as signed 16-bit values, from offsets 12-13 and 14-15,
            // and cast to their flag enums.
            InProtoMask = (InProtoMask)EndianAwareBitConverter.ToInt16(raw, 12, Endianness.LittleEndian);
            OutProtoMask = (OutPortProtoMask)EndianAwareBitConverter.ToInt16(raw, 14, Endianness.LittleEndian);
            

            return true;
        }
    }
}
