/*
 * Sends a JNMEA command built from the given suffix and expects only the "$>" prompt. Reply fields
 * are not stored: OnFieldParsed returns false for each one.
 */
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JNmeaCommand : HemisphereAsciiCommand
    {
        public const string CommandKey = "JNMEA";

        public JNmeaCommand(string message) :
            base(CommandKey + message, "$" + CommandKey + message + "\r\n")
        {
            FixedResponse = "$>\r\n";
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }
    }
}
