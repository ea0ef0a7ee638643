/*
 * Builds the CFG-CFG command whose payload sets only the save mask, so the current configuration
 * is stored to the devices chosen by the device mask.
 */
using System.Collections.Generic;

namespace GARRINIX.Devices.Ublox
{
    public class SaveConfigCommand : ConfigureUbloxCommand
    {
        /// <summary>
        /// LoadConfigCommand and ResetDefaultsCommand reuse this id and differ only in payload.
        /// </summary>
        public const byte CfgCfgId = 0x09;
    
        public SaveConfigCommand() : base(CfgCfgId, CreatePayload(), "CFG-CFG")
        {
        }

        private static byte[] CreatePayload()
        {
            return new List<byte>()
                       {
                           0, 0, 0, 0, // clearMask
                           255, 255, 0, 0, // saveMask
                           0, 0, 0, 0, // loadMask
                           3, // deviceMask
                       }.ToArray();
        }
    }
}
