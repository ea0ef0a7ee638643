/*
 * Builds the payload for a port configuration command: twenty bytes made up of port id, a reserved
 * byte, txReady, mode, baud rate, the input and output protocol masks, and four zero bytes.
 */
using System.Collections.Generic;
using LorroMex;

namespace GARRINIX.Devices.Ublox
{
    public class SetPortConfigCommand : ConfigureUbloxCommand
    {
        public SetPortConfigCommand(byte portId, short txReady, int? mode, int baudRate, InProtoMask inMask, OutPortProtoMask mask) : base(PollPortConfigCommand.CfgPrtId, CreatePayload(portId, txReady, mode, baudRate, inMask, mask), "CFG-PRT")
        {

        }

        private static byte[] CreatePayload(byte portId, short txReady, int? mode, int baudRate, InProtoMask inMask, OutPortProtoMask mask)
        {
            var bytes = new List<byte>();
            bytes.Add(portId); // portId, USART1=1, USART2=2
            bytes.Add(0x00); // Reserved1-usart
            
            bytes.AddRange(EndianAwareBitConverter.GetBytes(txReady));

            // A null mode writes a fixed four-byte default as literal bytes, bypassing the
            // converter; any other value goes through EndianAwareBitConverter like the other
            // multi-byte fields.
            if (mode == null)
            {
                bytes.Add(0xD0);
                bytes.Add(0x08);
                bytes.Add(0x00);
                bytes.Add(0x00);
            }
            else
            {
                bytes.AddRange(EndianAwareBitConverter.GetBytes(mode.Value));
            }

            bytes.AddRange(EndianAwareBitConverter.GetBytes(baudRate));

            // Both masks are cast to short so each takes exactly two bytes.
            bytes.AddRange(EndianAwareBitConverter.GetBytes((short) inMask));

            bytes.AddRange(EndianAwareBitConverter.GetBytes((short) mask));

            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);

            return bytes.ToArray();
        }
    }
}
