using System.Collections.Generic;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// When set, will change the baud rate being used on the receiver.
    /// </summary>
    /// <remarks><para>JBAUD changes the baud rate to be used between the receiver and computer.
    /// The new baud rate takes effect immediately.</para>
    /// <para>The JBAUD command can cause the receiver to hang up the new baud if the
    /// JPROG2 command has been used to change the message parity from the default of 8N.
    /// If that occurs, the [EITHER shift key] can be held down while turning on power to the receiver.
    /// This forces the receiver to start using one of its factory baud rates and 8N parity.</para>
    /// <para>The JBAUD command requires a GPS-4210, GPS-6210, GPS-5210</para></remarks>
    public class JBaudCommand : HemispherePortAwareCommand
    {
        /// <summary>
        /// Defaults to 115200 with no reply expected, since the link changes speed right away.
        /// </summary>
        public JBaudCommand() : base("JBAUD", $"$JBAUD,{(int) BaudRate.B115200}\r\n")
        {
            BaudRate = BaudRate.B115200;
            HasReply = false;
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            var result = new Dictionary<Port, string>();
            // Port A gets the default rate with the save flag. Port B gets the save flag added to
            // its command. USB gets no command at all.
            result.Add(Port.PORTA, $"{commandId},{(int) BaudRate.B115200},{Port.PORTA},{SAVE}\r\n");
            result.Add(Port.PORTB, AppendPortToCommand(command, Port.PORTB, true));
            result.Add(Port.PORTU, string.Empty);
            return result;
        }

        public BaudRate BaudRate { get; protected set; }
        public string? TargetPort { get; protected set; }

        /// <summary>
        /// Use a specific baud rate on the current port
        /// </summary>
        /// <param name="rate">The baud rate to set</param>
        public JBaudCommand AtRate(BaudRate rate)
        {
            BaudRate = rate;
            InvalidateCommand();
            return this;
        }

        /// <summary>
        /// Rebuilds the command and the expected echo from the current rate and target port. AtRate
        /// and ForPort each call it, so the order they are chained in does not matter.
        /// </summary>
        private void InvalidateCommand()
        {
            string commandOnly;
            if (string.IsNullOrEmpty(TargetPort))
            {
                commandOnly = CommandId + "," + ((int) BaudRate) + "\r\n";
            }
            else
            {
                commandOnly = CommandId + "," + ((int) BaudRate) + "," + TargetPort + "\r\n";
            }

            UpdateCommand("$" + commandOnly);
            FixedResponse = "$>" + commandOnly;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }

        /// <summary>
        /// Change the baud rate on the specified port using the current console baud rate
        /// </summary>
        /// <param name="portName">The port to change the rate on. A = port1, B = port2, U = USB</param>
        public JBaudCommand ForPort(string portName)
        {
            TargetPort = portName;
            InvalidateCommand();
            return this;
        }
    }
}
