/*
 * Builds the CFG-NMEA configuration command from its individual settings, packing them into a
 * fixed 20-byte payload that is sent under the message id PollNmeaProtocolCommand.CfgNmea.
 */
using LorroMex;
using System.Collections.Generic;

namespace GARRINIX.Devices.Ublox
{
    public class ConfigureNmeaProtocolCommand : ConfigureUbloxCommand
    {
        public ConfigureNmeaProtocolCommand(byte filter, byte nmeaVersion, byte numSv, byte flags, uint gnssToFilter,
            byte svNumbering, byte mainTalkerId, byte gsvTalkerId, char[] bdsTalkerId) : base(
            PollNmeaProtocolCommand.CfgNmea,
            CreatePayload(filter, nmeaVersion, numSv, flags, gnssToFilter, svNumbering, mainTalkerId, gsvTalkerId, bdsTalkerId), "CFG-NMEA")
        {
        }

        private static byte[] CreatePayload(byte filter, byte nmeaVersion, byte numSv, byte flags,
            uint gnssToFilter, byte svNumbering, byte mainTalkerId, byte gsvTalkerId, char[] bdsTalkerId)
        {
            // Layout: the four single-byte settings, gnssToFilter as 4 little-endian bytes, the
            // three id bytes, a constant 1, two talker characters, then six zero bytes, 20 bytes
            // in all.
            var payload = new List<byte> {filter, nmeaVersion, numSv, flags};
            payload.AddRange(EndianAwareBitConverter.GetBytes(gnssToFilter, Endianness.LittleEndian));
            payload.Add(svNumbering);
            payload.Add(mainTalkerId);
            payload.Add(gsvTalkerId);
            payload.Add((byte)1);
            // bdsTalkerId needs at least two elements, and each char is cast to a byte, so only
            // its low 8 bits are kept.
            payload.Add((byte)bdsTalkerId[0]);
            payload.Add((byte)bdsTalkerId[1]);
            payload.Add(0);
            payload.Add(0);
            payload.Add(0);
            payload.Add(0);
            payload.Add(0);
            payload.Add(0);

            return payload.ToArray();
        }
    }
}
