/*
 * Sends the JFREQ query or a JFREQ setting, then reads the reply's first five fields, in order,
 * into Sent, Used, Baud, Geo and an AUTO flag.
 */
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JFreqCommand : HemisphereAsciiCommand
    {
        private const string commandIdBase = "JFREQ";

        public JFreqCommand() : base("JLBEAM", "$JFREQ\r\n")
        {
        }

        /// <summary>
        /// Setting form: only the "$&gt;" prompt is expected back.
        /// </summary>
        public JFreqCommand(string message) : base("JFREQ" + message, "JFREQ" + message + "\r\n")
        {
            FixedResponse = "$>\r\n";
        }

        protected override bool OnFieldParsed(string fieldData,
            int fieldIndex,
            ILogger logger)
        {
            switch (fieldIndex)
            {
                case 0:
                    Sent = fieldData;
                    return true;

                case 1:
                    Used = fieldData;
                    return true;

                case 2:
                    Baud = fieldData;
                    return true;

                case 3:
                    Geo = fieldData;
                    return true;

                case 4:
                    // This is an exact, case-sensitive match: "auto" or " AUTO" leaves AutoEnabled
                    // false.
                    AutoEnabled = fieldData == "AUTO";
                    return true;

                default:
                    // Fields past index 4 return false and are stored nowhere.
                    return false;
            }
        }

        public string Sent { get; set; }
        public string Used { get; set; }
        public string Baud { get; set; }
        public string Geo { get; set; }
        public bool AutoEnabled { get; set; }
    }
}
