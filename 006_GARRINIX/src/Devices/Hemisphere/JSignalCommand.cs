/*
 * Builds JSIGNAL include or exclude sentences, either as queries or with a list of signals, and
 * parses a reply into a list of JSignals values. Instances come only from the static factories
 * because the constructors are protected. The reply's first field is compared with the query type,
 * and each further field is mapped to an enum value. Response returns a copy of that list.
 */
using LorroMex.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GARRINIX.Devices.Hemisphere
{
    public class JSignalCommand: HemisphereAsciiCommand
    {
        /// <summary>
        /// Not stored: Type derives it from the sent text each time it is read.
        /// </summary>
        public enum JSignalType
        {
            Include,
            Exclude
        }

        /// <summary>
        /// GetSignalString sends these names upper-cased and OnFieldParsed maps them back through
        /// the same spellings, so L1Ca travels as "L1CA" and E1Bc as "E1BC".
        /// </summary>
        public enum JSignals
        {
            All,
            L1C,
            L1Ca,
            L1P,
            L2P,
            L2C,
            L5,
            QZSL1CA,
            QZSL2C,
            QZSL5,
            G1,
            G2,
            G3OC,
            E1Bc,
            E5A,
            E5B,
            E5ALT,
            E6BC,
            B1,
            B2,
            B3,
            B2A,
            B2B,
            B1C,
            B2ACE,
            IRNL5
        }

        public const string CommandID = "JSIGNAL";

        /// <summary>
        /// The parameterless form is the include query, "$JSIGNAL,INCLUDE\r\n".
        /// </summary>
        protected JSignalCommand() : this("INCLUDE") { }
        /// <summary>
        /// Holds the parsed signals. It is recreated whenever field index 0 arrives, so each reply
        /// starts from an empty list.
        /// </summary>
        private List<JSignals> _response = new List<JSignals>();
        protected JSignalCommand(string commandData) : base(CommandID, "$" + CommandID + "," + commandData + "\r\n")
        {
        }

        /// <summary>
        /// The query factories leave FixedResponse unset, unlike WithExclude and WithInclude, which
        /// expect only the "$&gt;" prompt.
        /// </summary>
        public static JSignalCommand IncludeQuery()
        {
            return new JSignalCommand();
        }

        public static JSignalCommand ExcludeQuery()
        {
            return new JSignalCommand("EXCLUDE");
        }

        /// <summary>
        /// WithExclude(JSignals.L1Ca, JSignals.E5A) sends "$JSIGNAL,EXCLUDE,L1CA,E5A\r\n". With no
        /// signals it sends "$JSIGNAL,EXCLUDE,\r\n".
        /// </summary>
        public static JSignalCommand WithExclude(params JSignals[] signals)
        {
            var signalStr = GetSignalString(signals);

            return new JSignalCommand("EXCLUDE," + signalStr)
            {
                FixedResponse = "$>\r\n"
            };
        }
        public static JSignalCommand WithInclude(params JSignals[] signals)
        {
            var signalStr = GetSignalString(signals);

            return new JSignalCommand("INCLUDE," + signalStr)
            {
                FixedResponse = "$>\r\n"
            };
        }

        /// <summary>
        /// Joins the names with commas and no trailing comma; an empty array yields an empty
        /// string.
        /// </summary>
        private static string GetSignalString(JSignals[] signals)
        {
            var sb = new StringBuilder();
            foreach (var item in signals)
            {
                if (sb.Length > 0)
                    sb.Append(",");
                sb.Append(item.ToString().ToUpperInvariant());
            }

            return sb.ToString();
        }

        public JSignalType Type
        {
            get
            {
                // Any occurrence of EXCLUDE in the sent text, ignoring case, selects Exclude. A
                // null command or any other text counts as Include.
                if (AsciiCommand?.ToUpperInvariant().Contains("EXCLUDE") == true)
                {
                    return JSignalType.Exclude;
                }
                return JSignalType.Include;
            }
        }

        /// <summary>
        /// Builds a new array on every read.
        /// </summary>
        public JSignals[] Response => _response?.ToArray();

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // Field 0 starts a new reply. If it is the echoed type name (INCLUDE or EXCLUDE,
            // matching Type) it is accepted without adding a signal; otherwise it falls through
            // and is tried as a signal name.
            if (_response == null || fieldIndex == 0)
            {
                _response = new List<JSignals>();
                if (fieldData.ToUpperInvariant() == Type.ToString().ToUpperInvariant())
                    return true;
            }

            switch (fieldData?.ToUpperInvariant())
            {
                // Upper-case names only; unknown names are ignored.
                case "ALL":
                    _response.Add(JSignals.All);
                    break;
                case "L1C":
                    _response.Add(JSignals.L1C);
                    break;
                case "L1CA":
                    _response.Add(JSignals.L1Ca);
                    break;
                case "L1P":
                    _response.Add(JSignals.L1P);
                    break;
                case "L2P":
                    _response.Add(JSignals.L2P);
                    break;
                case "L2C":
                    _response.Add(JSignals.L2C);
                    break;
                case "L5":
                    _response.Add(JSignals.L5);
                    break;
                case "QZSL1CA":
                    _response.Add(JSignals.QZSL1CA);
                    break;
                case "QZSL2C":
                    _response.Add(JSignals.QZSL2C);
                    break;
                case "QZSL5":
                    _response.Add(JSignals.QZSL5);
                    break;
                case "G1":
                    _response.Add(JSignals.G1);
                    break;
                case "G2":
                    _response.Add(JSignals.G2);
                    break;
                case "G3OC":
                    _response.Add(JSignals.G3OC);
                    break;
                case "E1BC":
                    _response.Add(JSignals.E1Bc);
                    break;
                case "E5A":
                    _response.Add(JSignals.E5A);
                    break;
                case "E5B":
                    _response.Add(JSignals.E5B);
                    break;
                case "E5ALT":
                    _response.Add(JSignals.E5ALT);
                    break;
                case "E6BC":
                    _response.Add(JSignals.E6BC);
                    break;
                case "B1":
                    _response.Add(JSignals.B1);
                    break;
                case "B2":
                    _response.Add(JSignals.B2);
                    break;
                case "B3":
                    _response.Add(JSignals.B3);
                    break;
                case "B2A":
                    _response.Add(JSignals.B2A);
                    break;
                case "B2B":
                    _response.Add(JSignals.B2B);
                    break;
                case "B1C":
                    _response.Add(JSignals.B1C);
                    break;
                case "B2ACE":
                    _response.Add(JSignals.B2ACE);
                    break;
                case "IRNL5":
                    _response.Add(JSignals.IRNL5);
                    break;
            }

            // Returns true once any signal is in the list, so an unrecognised field after one
            // known signal is still accepted. A reply whose first field is neither the type nor a
            // signal returns false.
            return _response.Count > 0;
        }
    }
}
