using System.Collections.Generic;

namespace GARRINIX.Devices.Ublox
{
    public class ResetDefaultsCommand : ConfigureUbloxCommand
    {
        public ResetDefaultsCommand() : base(SaveConfigCommand.CfgCfgId,
                                             CreatePayload(),
                                             "CFG-RESET-DEFAULTS")
        {
        }

        private static byte[] CreatePayload()
        {
            // Shares the CFG-CFG id with the save command; only the masks differ, clearing and
            // then reloading without saving.
            return new List<byte>()
                   {
                        0xFF, 0xFB, 0x00, 0x00, // clearMask (0xFFFB0000), clear all
                        0x00, 0x00, 0x00, 0x00, // saveMask (0x00000000), save nothing, taken from u-blox monitor 
                        0xFF, 0xFF, 0x00, 0x00, // loadMask (0x0000FFFF), load all
                        0x03, // deviceMask
                   }.ToArray();
        }
    }
}
