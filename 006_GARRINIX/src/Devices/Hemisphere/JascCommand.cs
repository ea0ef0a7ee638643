using System;
using System.Collections.Generic;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// The JascCommand class allows you to request messages from the receiver usually in a periodic manner.
    /// </summary>
    /// <remarks>Since many of the messages can be received from the receiver on its own, this is possibly one of the most important of the receiver commands.
    /// If there is a special message you want to add, you can do so with the JbinCommand or a standard NMEA command.
    /// The command requires a GPS-4210, GPS-6210, GPS-5210</remarks>
    public class JascCommand : HemispherePortAwareCommand
    {
        /// <summary>
        /// Builds a JASC request for any message at the given rate. The rate and the "$&gt;" reply
        /// are set here because each constructor sets them itself.
        /// </summary>
        public JascCommand(string message, ReceiverUpdateRates rate)
            : base($"JASC,{message}", $"$JASC,{message},{rate.AsHemisphereString()}\r\n")
        {
            Rate = rate;
            FixedResponse = "$>\r\n"; // NOTE: This has to behave like the base constructor, ugh
        }

        public JascCommand(HemisphereNmeaSentences nmeaString)
            : base($"JASC,GP{nmeaString.ToString().ToUpperInvariant()}",
                $"$JASC,GP{nmeaString.ToString().ToUpperInvariant()},1\r\n") // allow for just the simple standard NMEA messages L & J
        {
            FixedResponse = "$>\r\n";
            Rate = ReceiverUpdateRates.One; // NOTE: This has to behave like the base constructor, ugh
        }

        public JascCommand(string talker, string nmeaString)
            : base($"JASC,{talker}{nmeaString}", $"$JASC,{talker}{nmeaString},1\r\n") // allow for just the simple standard NMEA messages L & J
        {
            FixedResponse = "$>\r\n";
            Rate = ReceiverUpdateRates.One; // NOTE: This has to behave like the base constructor, ugh
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            var result = new Dictionary<Port, string>();
            // Builds the same request for each port, so it can target port A, B or USB.
            result.Add(Port.PORTA, AppendPortToCommand(command, Port.PORTA, false));
            result.Add(Port.PORTB, AppendPortToCommand(command, Port.PORTB, false));
            result.Add(Port.PORTU, AppendPortToCommand(command, Port.PORTU, false));
            return result;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // The JASC reply has no fields to read.
            return false;
        }
    }
}
