/*
 * Sends JPHOENIX with caller-supplied arguments appended verbatim. The command key carries the
 * same arguments, so each distinct argument string has its own key, and every reply field is
 * accepted.
 */
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    internal class JPhoenixCommand: HemisphereAsciiCommand
    {
        public const string JPhoenixPrefix = "JPHOENIX";

        public JPhoenixCommand(string additionalCommands)
            : base(JPhoenixPrefix + "," + additionalCommands, "$JPHOENIX," + additionalCommands + "\r\n")
        {
            FixedResponse = "$>\r\n";
        }
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger) => true;
    }
}
