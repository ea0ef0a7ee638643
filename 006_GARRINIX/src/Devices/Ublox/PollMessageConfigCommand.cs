/*
 * Polls the per-port output rates of one NMEA message. It sends the NMEA class byte and the
 * message id, waits up to one second for the id reply and an acknowledgement, then records every
 * reply byte after the two-byte class and id prefix.
 */
using System;
using System.Collections.Generic;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    public class PollMessageConfigCommand : ConfigureUbloxCommand
    {
        public const byte CfgMsgId = 0x01;

        public PollMessageConfigCommand(UbloxNmeaMessages message)
            : base(CfgMsgId, CreatePayload(message), string.Concat("POLL-MSG-", message))
        {
            Message = message;
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
            Timeout = TimeSpan.FromMilliseconds(1000);
        }

        public UbloxNmeaMessages Message { get; }
        public IReadOnlyList<byte> PortSendRates => _portSendRates;
        private List<byte> _portSendRates;

        private static byte[] CreatePayload(UbloxNmeaMessages message)
        {
            const byte cfgMsgNmeaId = 0xF0;
            // The enum value is cast to a byte, so only its low 8 bits reach the payload.
            return new byte[] { cfgMsgNmeaId, (byte)message };
        }

        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            // The list is replaced before the length check, so a short reply leaves PortSendRates
            // empty rather than holding an earlier reply's rates.
            _portSendRates = new List<byte>();

            // At least one rate byte must follow class and id: a 3-byte reply yields one rate and
            // an 8-byte reply yields six, indexed from 0.
            if (receivedPayload.Count < 3) 
                return false;
            
            for (int i = 2; i < receivedPayload.Count; i++)
            { 
                // cycle through the sendRate bytes. NMEA message index 2 is first;
                _portSendRates.Add(receivedPayload[i]);
                logger.DebugFormatted("{0} rate port index {1}: {2} hz", Message, i-2, receivedPayload[i]);
            }
            
            return true;
        }
    }
}
