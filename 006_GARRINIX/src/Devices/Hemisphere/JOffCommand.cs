/*
 * Builds a JOFF sentence and adds ",ALL" when all is true, giving "$JOFF,ALL\r\n". The expected
 * response is the bare "$>" prompt, and no reply field is accepted.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using System;

namespace GARRINIX.Devices.Hemisphere
{
    public class JOffCommand : HemisphereAsciiCommand
    {
        public JOffCommand(bool all)
            : base("JOFF", "$JOFF" + (all ? ",ALL" : System.String.Empty) + "\r\n")
        {
            FixedResponse = "$>\r\n";
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger) => false;
    }
}
