/*
 * Builds a CFG-CFG command that reuses the save command's message id. Its payload sets only the
 * load mask, so stored configuration is loaded for the devices in the device mask without clearing
 * or saving.
 */
using System.Collections.Generic;

namespace GARRINIX.Devices.Ublox
{
    public class LoadConfigCommand : ConfigureUbloxCommand
    {
        public LoadConfigCommand() : base(SaveConfigCommand.CfgCfgId, CreatePayload(), "CFG-CFG-LOAD")
        {
        }
        private static byte[] CreatePayload()
        {
            // Four-byte masks are followed by one device-mask byte, 13 bytes in all.
            return new List<byte>()
                   {
                       0x00, 0x00, 0x00, 0x00, // clearMask
                       0x00, 0x00, 0x00, 0x00, // saveMask
                       0xFF, 0xFF, 0x00, 0x00, // loadMask
                       0x03, // deviceMask
                   }.ToArray();
        }        
    }
}
