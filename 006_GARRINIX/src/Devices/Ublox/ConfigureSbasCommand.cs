/*
 * Builds the CFG-SBAS configuration command; GetPayload is public, so the same 8-byte payload can
 * be built without creating a command.
 */
using System.Collections.Generic;
using LorroMex;

namespace GARRINIX.Devices.Ublox
{
    public class ConfigureSbasCommand : ConfigureUbloxCommand
    {
        public const byte CfgSbasId = 0x16;

        public ConfigureSbasCommand(bool enabled, SbasUsage usage, byte maxSbas, byte scanMode2,
            uint scanMode1)
            : base(CfgSbasId, GetPayload(enabled, usage, maxSbas, scanMode2, scanMode1), "CFG-SBAS")
        {
        }

        public static byte[] GetPayload(bool enabled, SbasUsage usage, byte maxSbas, byte scanMode2,
            uint scanMode1)
        {
            var payload = new List<byte>();
            // Layout: enabled as 0 or 1, usage as its byte value, maxSbas, scanMode2, then
            // scanMode1 as 4 little-endian bytes.
            payload.Add((byte)(enabled ? 1 : 0));
            payload.Add((byte)usage);
            payload.Add(maxSbas);
            payload.Add(scanMode2);
            payload.AddRange(EndianAwareBitConverter.GetBytes(scanMode1, Endianness.LittleEndian));

            return payload.ToArray();
        }
    }
}
