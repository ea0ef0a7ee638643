/*
 * Base for u-blox configuration commands: it sends class 0x06 with the given message id, the
 * payload and its length cast to ushort, and expects a standard acknowledgement.
 */
namespace GARRINIX.Devices.Ublox
{
    public class ConfigureUbloxCommand : UbloxCommand
    {
        public const byte StandardNmeaClass = 0xF0;

        public ConfigureUbloxCommand(byte messageId, byte[] payload, string commandName = "CFG-MSG") : base(commandName, 
            0x06, messageId,
            (ushort) payload.Length, payload)
        {
            CommandAcknowledgementReplyType = UbloxCommand.UbloxResponse.StandardAcknowledgement;
        }
    }
}
