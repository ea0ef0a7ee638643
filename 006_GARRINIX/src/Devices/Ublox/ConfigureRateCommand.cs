/*
 * Builds the CFG-RATE command, whose 6-byte payload starts with the chosen update rate in
 * milliseconds, little-endian.
 */
using System.Collections.Generic;
using LorroMex;

namespace GARRINIX.Devices.Ublox
{
    public class ConfigureRateCommand : ConfigureUbloxCommand
    {
        public const byte RateMessageId = 0x08;

        public ConfigureRateCommand(ReceiverUpdateRates rate)
            : base(RateMessageId, CreatePayload(rate), "CFG-RATE")
        {
        }

        private static byte[] CreatePayload(ReceiverUpdateRates rate)
        {
            var payload = new List<byte>();
            // The millisecond value is cast to ushort, so it must be below 65536; the two fields
            // after it are fixed at 1.
            payload.AddRange(EndianAwareBitConverter.GetBytes((ushort)rate.ToMilliseconds(), Endianness.LittleEndian));
            payload.AddRange(EndianAwareBitConverter.GetBytes((ushort)1, Endianness.LittleEndian));
            payload.AddRange(EndianAwareBitConverter.GetBytes((ushort)1, Endianness.LittleEndian));

            return payload.ToArray();
        }
    }
}
