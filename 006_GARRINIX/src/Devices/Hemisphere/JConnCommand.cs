/*
 * Builds JCONN sentences that expect no reply: one constructor joins two port names and the other
 * sends the fixed X form. Neither accepts any parsed field.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    public class JConnCommand : HemisphereAsciiCommand
    {
        public JConnCommand(string portA, string portB)
            : base("JCONN", "$JCONN," + portA + "," + portB + "\r\n")
        {
            HasReply = false;
        }
        public JConnCommand()
            : base("JCONN", "$JCONN,X\r\n")
        {
            HasReply = false;
        }
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger) => false;
    }
}
