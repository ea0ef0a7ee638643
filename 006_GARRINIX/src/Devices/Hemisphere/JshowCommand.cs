/*
 * Queries the receiver configuration with JSHOW followed by JK and collects every JSHOW line of
 * the reply into records grouped by type. Each line's first field selects a JshowType, and the
 * remaining fields go into a JshowResponse. A record is stored when the next line's second field
 * arrives or when a non-JSHOW line ends the sequence. ProcessChar turns each finished line back
 * into Handled so parsing continues, and TryParse reports completion once another line follows
 * handled data. The extension methods read baud, mode, port, mask and age values from the grouped
 * records.
 */
using GARRINIX.Devices.Commands;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// One parsed JSHOW line: its type plus the fields after the type name, in order.
    /// </summary>
    public class JshowResponse
    {
        private readonly List<string> _data;

        public JshowResponse(JshowCommand.JshowType type)
        {
            Type = type;
            _data = new List<string>();
        }

        public IList<string> Data => _data;

        public JshowCommand.JshowType Type { get; }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads as 1.5 in any locale; an index outside
        /// Data throws.
        /// </summary>
        public double GetDouble(int index) => Convert.ToDouble(Data[index], CultureInfo.InvariantCulture);

        /// <summary>
        /// Unlike GetDouble, this uses the current culture.
        /// </summary>
        public int GetInt(int index) => Convert.ToInt32(Data[index]);

        /// <summary>
        /// A Baud record with fields "19200" and "PORTA" gives "Baud-19200, PORTA". Trim and
        /// TrimEnd remove the trailing ", " left by the loop.
        /// </summary>
        public override string ToString()
        {
            string str = string.Empty;
            foreach (string data in Data)
            {
                str += data + ", ";
            }

            return string.Format("{0}-{1}", Type, str.Trim().TrimEnd(','));
        }
    }
    public class JshowCommand : HemisphereAsciiCommand
    {
        public enum JshowType
        {

            Unknown,

            Baud,

            Asc,

            Diff,

            Alt,

            Limit,

            Mask,

            Pos,

            Air,

            Smooth,

            Freq,

            Age,

            Conf,

            Bin,

            Gp,

            ThisPort,

            Modes,

            Complete
        }

        public const string ID = "JSHOW";
        public const string ID2 = "JK";
        /// <summary>
        /// Maps each JshowType name in upper case, such as "THISPORT" to ThisPort. The first field
        /// of every reply line is looked up here exactly, so only upper-case names match.
        /// </summary>
        private readonly Dictionary<string, JshowType> _mappings = new Dictionary<string, JshowType>();
        /// <summary>
        /// Both sentences go out in one write, so the reply is a run of JSHOW lines followed by a
        /// line of another kind that ends collection.
        /// </summary>
        public JshowCommand()
            : base("JSHOW", "$JSHOW\r\n$JK\r\n")
        {
            foreach (var type in (JshowType[])(Enum.GetValues(typeof(JshowType))))
            {
                _mappings.Add(type.ToString().ToUpperInvariant(), type);
            }
            Timeout = TimeSpan.FromSeconds(4);
        }

        public Port ConnectedPort
        {
            get
            {
                // Reads the THISPORT record; with no Response the name is null. The parse result
                // is not checked, so on a failed parse the returned value is whatever enumPort
                // holds after the call.
                string port = this.GetThisPortName();
                Port.TryParse(port, true, out Port enumPort);
                return enumPort;
            }
        }

        public bool Expired { get; set; }

        /// <summary>
        /// Earliest moment, computed as now minus the parser's elapsed time, at which a complete
        /// JSHOW line was seen.
        /// </summary>
        public DateTime? ReceiveTime { get; private set; } 

        public IReadOnlyDictionary<JshowType, List<JshowResponse>> Response => InternalResponseData;

        /// <summary>
        /// Rebuilds one "$&gt;JSHOW," line per stored record in dictionary order, such as
        /// "$&gt;JSHOW,Baud-19200, PORTA".
        /// </summary>
        public override string ResponseString
        {
            get
            {
                var stringData = new StringBuilder();
                foreach (KeyValuePair<JshowType, List<JshowResponse>> data in InternalResponseData)
                {
                    foreach (JshowResponse response in data.Value)
                    {
                        stringData.AppendLine("$>JSHOW," + response);
                    }
                }
                return stringData.ToString();
            }
        }

        protected JshowResponse CurrentData { get; private set; }

        protected JshowType CurrentType { get; private set; }

        private Dictionary<JshowType, List<JshowResponse>> InternalResponseData { get; set; }

        /// <summary>
        /// Picks a rate from the Baud records. When the connected port is not being configured, a
        /// record marked OTHER wins. When it is being configured, the first record with one field,
        /// or whose second field names the connected port, wins. On PORTU the PORTB record is used.
        /// A null response, missing Baud records or no match gives Unspecified.
        /// </summary>
        protected internal static BaudRate GetBaudRate(IReadOnlyDictionary<JshowType, List<JshowResponse>> response, HemisphereReceiver hemisphere)
        {
            if (response != null && response.ContainsKey(JshowType.Baud))
            {
                List<JshowResponse> baudConfiguration = response[JshowType.Baud];

                if (!hemisphere.IsConfiguringConnectedPort)
                {
                    if (baudConfiguration.Exists(x => x.Data.Count > 1 && x.Data[1] == "OTHER"))
                    {
                        // A non-numeric value parses to 0 and is cast as is. Records
                        // ("9600","PORTA") and ("19200","OTHER") give (BaudRate)19200.
                        int.TryParse(baudConfiguration.First(x => x.Data.Count > 1 && x.Data[1] == "OTHER").Data[0], out int otherBaud);
                        return (BaudRate)otherBaud;
                    }
                }

                if (hemisphere.IsConfiguringConnectedPort)
                {
                    // If no record qualifies, FirstOrDefault yields the default BaudRate value,
                    // not necessarily Unspecified.
                    return baudConfiguration
                        .Where(baudConfig => baudConfig.Data.Count == 1 || (baudConfig.Data.Count == 2 && baudConfig.Data[1] == hemisphere.ConnectedPort.ToString()))
                        .Select(baudConfig => (BaudRate)baudConfig.GetInt(0))
                        .FirstOrDefault();
                }
                else if (hemisphere.ConnectedPort == Port.PORTU)
                {
                    var baudConfig = baudConfiguration.FirstOrDefault(x => x.Data.Count > 1 && x.Data[1] == "PORTB");
                    if (baudConfig != null)
                    {
                        int.TryParse(baudConfig.Data[0], out int portB);
                        return (BaudRate)portB;
                    }
                }
            }
            return BaudRate.Unspecified;
        }

        public override ParseResult TryParse(ReceiverReplyArgs args)
        {
            ParseResult result = base.TryParse(args);
            // Set by ProcessChar when a non-JSHOW line follows handled data, so the whole
            // multi-line reply completes at once.
            if(_completeCommand)
            {
                // JK just confirms the command was received
                result = ParseResult.CompleteWithRemainder;
            }
            return result;
        }

        protected internal override async Task OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
        {
            // A receiver that is not a HemisphereReceiver throws InvalidCastException here. The JK
            // handler is installed before the send so that it is in place when the reply arrives.
            var hemisphereReceiver = (HemisphereReceiver)receiver;
            hemisphereReceiver.SetupCommandHandler(HemisphereCommands.JkCommand());
            await base.OnSend(receiver, originatesAtConfiguration).ConfigureAwait(false);
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // Field 0 is the type name; an unknown name is logged and rejected.
            if (fieldIndex == 0)
            {
                if (_mappings.ContainsKey(fieldData))
                {
                    CurrentType = _mappings[fieldData];
                    return true;
                }
                logger.WarnFormatted("Unsupported JSHOW type {0}", fieldData);
                return false;
            }

            if (InternalResponseData == null)
                InternalResponseData = new Dictionary<JshowType, List<JshowResponse>>();

            // A line's second field first stores the previous line's record, which stays open
            // until then.
            if (fieldIndex == 1 && CurrentData != null)
            {
                AddResponseData();
            }

            if (CurrentData == null)
                CurrentData = new JshowResponse(CurrentType);

            CurrentData.Data.Add(fieldData);
            // Fields under the Unknown type are kept, but the call reports them as not accepted.
            return CurrentType != JshowType.Unknown;
        }

        /// <summary>
        /// Set once any JSHOW line has completed. Only after that does a failed command id end the
        /// command.
        /// </summary>
        private bool _hasHandledData = false;
        
        private bool _completeCommand = false;

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            var result = base.ProcessChar(ch, args);
            if(result == ParseResult.Complete || result == ParseResult.CompleteWithRemainder)
            {
                // A complete line becomes Handled and the parser is reset, so the next JSHOW line
                // is parsed into the same command. ReceiveTime keeps the earliest completion.
                DateTime refTime = DateTime.Now.Subtract(GetCurrentElapsed());

                if (!ReceiveTime.HasValue || refTime < ReceiveTime)
                    ReceiveTime = refTime;
                _hasHandledData = true;
                result = ParseResult.Handled;
                State = ParseState.None;
                args.Logger.DebugFormatted("Handled JSHOW data {0}", GetResponseString().Trim());
                ResponseData.Clear();
                ResetFieldIndex();
            }
            else if(result == ParseResult.FailedCommandId && _hasHandledData)
            {
                // A non-JSHOW line after handled data marks the end of the reply. The last open
                // record is stored here because no following line will flush it.
                DateTime refTime = DateTime.Now.Subtract(GetCurrentElapsed());
                // Here ReceiveTime can only move earlier; it is never set for the first time in
                // this branch.
                if (ReceiveTime.HasValue && refTime < ReceiveTime)
                    ReceiveTime = refTime;
                _completeCommand = true;
                if (CurrentData != null && CurrentData.Data.Count > 0)
                {
                    args.Logger.DebugFormatted("Handled JSHOW data {0}", GetResponseString().Trim());
                    AddResponseData();
                }
            }

            return result;
        }

        /// <summary>
        /// Appends CurrentData under its type, creating the list on first use, then clears
        /// CurrentData so the next field starts a new record. Callers ensure CurrentData and
        /// InternalResponseData are set.
        /// </summary>
        private void AddResponseData()
        {

            if (InternalResponseData.ContainsKey(CurrentData.Type))
            {
                InternalResponseData[CurrentData.Type].Add(CurrentData);
            }
            else
            {
                InternalResponseData.Add(CurrentData.Type, new List<JshowResponse> { CurrentData });
            }
            CurrentData = null;
        }

    }

    public static class JshowCommandExtensions
    {
        /// <summary>
        /// Returns the first Modes record, or null when there is no response or no Modes entry.
        /// </summary>
        public static JshowResponse GetModes(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            if (response == null)
                return null;

            if (!response.ContainsKey(JshowCommand.JshowType.Modes))
                return null;

            return response[JshowCommand.JshowType.Modes].FirstOrDefault();
        }

        /// <summary>
        /// Maps each Modes field to the JMode whose upper-cased name equals it exactly. Unknown
        /// fields are dropped and field order is kept, so "GPSONLY" and "FOO" give just GpsOnly.
        /// </summary>
        public static IList<JMode> GetEnabledModes(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            JshowResponse modes = GetModes(response);
            if (modes == null)
                return null;

            IList<JMode> allModes = ((JMode[])(Enum.GetValues(typeof(JMode)))).ToList();
            List<string> allStringModes = allModes.Cast<object>().Select(mode => mode.ToString().ToUpperInvariant()).ToList();
            List<JMode> enabledModes = modes
                                        .Data
                                        .Select(mode => allStringModes.IndexOf(mode))
                                        .Where(enabledModeIndex => enabledModeIndex >= 0)
                                        .Select(enabledModeIndex => allModes[enabledModeIndex])
                                        .ToList();

            return enabledModes;
        }

        /// <summary>
        /// Sends the command only if it has no response yet, and returns null if that send fails.
        /// Unlike the dictionary overload, it then treats GloOff and GpsOnly as implying each other
        /// and adds whichever one is missing.
        /// </summary>
        public static async Task<IList<JMode>> GetEnabledModes(this JshowCommand command, IGnssReceiver receiver)
        {
            if(command.Response == null)
            {
                bool success = await receiver.SendCommandWithSilentFailure(command, _ => $"Failed to get receiver modes");
                if (!success)
                    return null;
            }

            JshowResponse modes = GetModes(command.Response);
            if (modes == null)
                return null;

            IList<JMode> allModes = ((JMode[])(Enum.GetValues(typeof(JMode)))).ToList();
            List<string> allStringModes = allModes.Cast<object>().Select(mode => mode.ToString().ToUpperInvariant()).ToList();
            List<JMode> enabledModes = modes
                                        .Data
                                        .Select(mode => allStringModes.IndexOf(mode))
                                        .Where(enabledModeIndex => enabledModeIndex >= 0)
                                        .Select(enabledModeIndex => allModes[enabledModeIndex])
                                        .ToList();

            if (enabledModes.Contains(JMode.GloOff) && !enabledModes.Contains(JMode.GpsOnly))
                enabledModes.Add(JMode.GpsOnly);

            if (enabledModes.Contains(JMode.GpsOnly) && !enabledModes.Contains(JMode.GloOff))
                enabledModes.Add(JMode.GloOff);

            return enabledModes;
        }

        /// <summary>
        /// Returns the first field of the first ThisPort record, or an empty string when there is
        /// none. A null dictionary throws.
        /// </summary>
        public static string GetThisPortName(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> configurationData)
        {
            string portName = string.Empty;

            if (configurationData.ContainsKey(JshowCommand.JshowType.ThisPort))
            {
                portName = configurationData[JshowCommand.JshowType.ThisPort].First().Data[0];
            }

            return portName;
        }

        /// <summary>
        /// Returns null when the command has no response yet.
        /// </summary>
        public static string GetThisPortName(this JshowCommand command)
        {
            if(command.Response == null)
            {
                return null;
            }
            return GetThisPortName(command.Response);
        }

        /// <summary>
        /// Returns the first Mask record's first field as an int, or null when there is no Mask
        /// entry.
        /// </summary>
        public static int? GetMask(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            if(response.ContainsKey(JshowCommand.JshowType.Mask))
            {
                JshowResponse mask = response[JshowCommand.JshowType.Mask].FirstOrDefault();
                return mask.GetInt(0);
            }
            return null;
        }

        /// <summary>
        /// Returns the first Age record's first field as an int, or null when there is no Age
        /// entry.
        /// </summary>
        public static int? GetAge(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            if (response.ContainsKey(JshowCommand.JshowType.Age))
            {
                JshowResponse age = response[JshowCommand.JshowType.Age].FirstOrDefault();
                return age.GetInt(0);
            }
            return null;
        }
    }
}
