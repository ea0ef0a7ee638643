/*
 * Builds a JRESET command that expects a fixed reset reply; AsHardReset swaps ALL for BOOT and
 * returns the same instance.
 */
using System;

namespace GARRINIX.Devices.Hemisphere
{
    public class JResetCommand : JSaveCommand
    {
        public JResetCommand() : base("JRESET", "$JRESET,ALL\r\n")
        {
            this.FixedResponse = "$> Resetting Memory";
        }

        public JResetCommand AsHardReset()
        {
            this.UpdateCommand("$JRESET,BOOT\r\n");
            return this;
        }
    }
}
