/*
 * Base for ASCII commands that are sent with the $JRELAY,A,$PJSI, prefix and matched against
 * replies starting with PJSI,. Each constructor sets a two-second timeout.
 */
using System;
using System.Linq;
using System.Text;


namespace GARRINIX.Devices.Hemisphere.PELNERO
{
    public abstract class PelneroAsciiCommand : HemisphereAsciiCommand
    {
        private const string ResponsePrefix = "PJSI,";
        private const string Prefix = "$JRELAY,A,$PJSI,";

        private readonly StringBuilder _stringResponseData = new StringBuilder();

        /// <summary>
        /// Leading $ signs are trimmed from both strings. For example, commandId VER and command
        /// $VER give the reply id PJSI,VER and the text $JRELAY,A,$PJSI,VER followed by CR LF.
        /// </summary>
        protected internal PelneroAsciiCommand(string commandId, string command) : base($"{ResponsePrefix}{commandId.TrimStart('$')}", $"{Prefix}{command.TrimStart('$')}\r\n")
        {
            Timeout = TimeSpan.FromSeconds(2);
        }

        protected internal PelneroAsciiCommand(string commandId, string command, string fixedReply) : base($"{ResponsePrefix}{commandId.TrimStart('$')}", $"{Prefix}{command.TrimStart('$')}\r\n", fixedReply)
        {
            Timeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// The byte form puts the UTF-8 prefix in front and drops leading $ bytes, but adds no CR
        /// LF, so any line ending must already be in command.
        /// </summary>
        protected internal PelneroAsciiCommand(string commandId, byte[] command) : base($"{ResponsePrefix}{commandId.TrimStart('$')}", Encoding.UTF8.GetBytes(Prefix).Concat(command.SkipWhile(b => b == '$')).ToArray())
        {
            Timeout = TimeSpan.FromSeconds(2);
        }
    }
}
