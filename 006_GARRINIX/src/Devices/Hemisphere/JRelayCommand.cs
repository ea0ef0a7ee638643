/*
 * Wraps data, which can be another command's ASCII text, in a JRELAY sentence for a port (default
 * A) and expects no reply. Setting Data or Port rebuilds the whole sentence from both stored
 * values, so the sent text always matches the two properties.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    public class JRelayCommand : HemisphereAsciiCommand
    {
        private string _data;

        private string _port;

        public JRelayCommand(string data = "", string port = "A")
            : base("$JRELAY", BuildSentence(data, port))
        {
            _data = data;
            _port = port;
            HasReply = false;
        }
        public JRelayCommand(HemisphereAsciiCommand command, string port = "A") : this(command.AsciiCommand, port)
        {

        }

        public string Data
        {
            get => _data;
            set
            {
                _data = value;
                this.UpdateCommand(BuildSentence(_data, _port));
            }
        }

        public string Port
        {
            get => _port;
            set
            {
                _port = value;
                this.UpdateCommand(BuildSentence(_data, _port));
            }
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger) => false;

        /// <summary>
        /// The tail is a literal backslash and n, then CR LF. For example, port "B" with data "ABC"
        /// gives $JRELAY,B,ABC followed by backslash, n, CR, LF.
        /// </summary>
        private static string BuildSentence(string data, string port) => $"$JRELAY,{port},{data}" + "\\n\r\n";
    }
}
