/*
 * Wraps JATLAS,LIMIT: a blank suffix queries the option and threshold from the reply, and a
 * non-blank suffix is sent as part of the command.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    public class JAtlasLimitCommand : HemisphereAsciiCommand
    {
        public const string Id = "JATLAS,LIMIT";
        public JAtlasLimitCommand(string message) :
            base("JATLAS,LIMIT" + message, $"$JATLAS,LIMIT{message}\r\n")
        {
            // Only a non-blank suffix expects the bare acknowledgement reply; otherwise the base
            // reply handling is kept.
            if (!string.IsNullOrWhiteSpace(message))
            {
                FixedResponse = "$>\r\n";
            }
        }

        public string? Option { get; set; }
        public string? Threshold { get; set; }
        
        public bool IsUpdateNeeded(string option, string threshold)
        {
            // Compares against the values last parsed from a reply. Both stay null until a reply
            // arrives, so any non-null input reports that an update is needed.
            return Option != option || Threshold != threshold;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            switch (fieldIndex)
            {
                case 0:
                    Option = fieldData;
                    return true;
                case 1:
                    Threshold = fieldData;
                    return true;
                default:
                    return true;
            }
        }
    }
}
