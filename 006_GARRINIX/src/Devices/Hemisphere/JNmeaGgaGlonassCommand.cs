/*
 * Builds the JNMEA,GGAALLGNSS sentence either as a bare query or with a YES/NO argument, and reads
 * a YES/NO reply field back into IncludeFullGnssInfo. The property's setter rewrites the outgoing
 * command text, so parsing a reply also turns the command into the matching set sentence.
 */
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JNmeaGgaGlonassCommand : HemisphereAsciiCommand
    {
        public const string CommandKey = "JNMEA,GGAALLGNSS";

        /// <summary>
        /// Leaves the argument slot empty, giving "$JNMEA,GGAALLGNSS,\r\n", and treats the bare
        /// "$&gt;" prompt as the expected response.
        /// </summary>
        public JNmeaGgaGlonassCommand()
            : base(CommandKey, "$JNMEA,GGAALLGNSS,\r\n")
        {
            FixedResponse = "$>\r\n";
        }

        public JNmeaGgaGlonassCommand(bool includeFullGnssInfo)
            : base(CommandKey, GetCommand(includeFullGnssInfo))
        {
            IncludeFullGnssInfo = includeFullGnssInfo;
            FixedResponse = "$>\r\n";
        }

        private bool _includeFullGnssInfo = false;

        public bool IncludeFullGnssInfo
        {
            get => _includeFullGnssInfo;
            set
            {
                _includeFullGnssInfo = value;
                UpdateCommand(GetCommand(_includeFullGnssInfo));
            }
        }

        private static string GetCommand(bool includeFullGnssInfo) => "$JNMEA,GGAALLGNSS," + (includeFullGnssInfo ? "YES" : "NO") + "\r\n";

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            if (string.IsNullOrEmpty(fieldData))
                return false;

            // Matching is exact and case-sensitive, so "yes" or any other value leaves the flag
            // unchanged and returns false.
            if (fieldData == "YES")
            {
                IncludeFullGnssInfo = true;
                return true;
            }

            if (fieldData == "NO")
            {
                IncludeFullGnssInfo = false;
                return true;
            }

            return false;
        }
    }
}
