/*
 * Builds a u-blox command that sets the output rate of one NMEA message, using a three-byte
 * payload of the standard NMEA class, the message id and the rate.
 */
namespace GARRINIX.Devices.Ublox
{
    public class SetMessageRateCommand : ConfigureUbloxCommand
    {
        public SetMessageRateCommand(UbloxNmeaMessages message, byte rate) : base(PollMessageConfigCommand.CfgMsgId, CreatePayload(message, rate), "SET-MSG-RATE-" + message.ToString())
        {
            CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
        }

        private static byte[] CreatePayload(UbloxNmeaMessages message, byte rate)
        {
            byte[] payload = { StandardNmeaClass, (byte) message, rate };
            return payload;
        }
    }
}
