/*
 * Converts integers to and from byte arrays in a chosen byte order. BitConverter works in the
 * machine's order, and the bytes are reversed whenever the requested order differs. Writing
 * reverses the fresh array that BitConverter returns. Reading first copies the requested slice, so
 * the caller's buffer is never reordered.
 */
using System;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// BitConverter that writes and reads values in a given byte order, whatever the byte order of
    /// this machine. Without an order, little-endian is used.
    /// </summary>
    public static class EndianAwareBitConverter
    {
        public static byte[] GetBytes(short value, Endianness endianness = Endianness.LittleEndian) =>
            Order(BitConverter.GetBytes(value), endianness);

        public static byte[] GetBytes(ushort value, Endianness endianness = Endianness.LittleEndian) =>
            Order(BitConverter.GetBytes(value), endianness);

        public static byte[] GetBytes(int value, Endianness endianness = Endianness.LittleEndian) =>
            Order(BitConverter.GetBytes(value), endianness);

        public static byte[] GetBytes(uint value, Endianness endianness = Endianness.LittleEndian) =>
            Order(BitConverter.GetBytes(value), endianness);

        public static byte[] GetBytes(long value, Endianness endianness = Endianness.LittleEndian) =>
            Order(BitConverter.GetBytes(value), endianness);

        public static short ToInt16(byte[] value, int startIndex, Endianness endianness = Endianness.LittleEndian) =>
            BitConverter.ToInt16(Read(value, startIndex, 2, endianness), 0);

        public static ushort ToUInt16(byte[] value, int startIndex, Endianness endianness = Endianness.LittleEndian) =>
            BitConverter.ToUInt16(Read(value, startIndex, 2, endianness), 0);

        public static int ToInt32(byte[] value, int startIndex, Endianness endianness = Endianness.LittleEndian) =>
            BitConverter.ToInt32(Read(value, startIndex, 4, endianness), 0);

        public static uint ToUInt32(byte[] value, int startIndex, Endianness endianness = Endianness.LittleEndian) =>
            BitConverter.ToUInt32(Read(value, startIndex, 4, endianness), 0);

        /// <summary>
        /// True when the requested order is the machine's, e.g. LittleEndian on a little-endian
        /// machine; then no reversal is needed.
        /// </summary>
        private static bool IsMachineOrder(Endianness endianness) =>
            BitConverter.IsLittleEndian == (endianness == Endianness.LittleEndian);

        /// <summary>
        /// Reverses in place and returns the same array. Example: ushort 0x1234 as BigEndian on a
        /// little-endian machine comes from BitConverter as {0x34, 0x12} and leaves as {0x12,
        /// 0x34}.
        /// </summary>
        private static byte[] Order(byte[] bytes, Endianness endianness)
        {
            if (!IsMachineOrder(endianness)) Array.Reverse(bytes);
            return bytes;
        }

        private static byte[] Read(byte[] value, int startIndex, int length, Endianness endianness)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // The slice must lie wholly inside value. A 4-byte array read with ToInt32 at
            // startIndex 1 needs bytes 1 to 4, and since 1 + 4 > 4 it throws.
            if (startIndex < 0 || startIndex + length > value.Length)
                throw new ArgumentOutOfRangeException(nameof(startIndex));

            var bytes = new byte[length];
            // Copying before Order keeps the in-place reversal off the caller's array.
            Array.Copy(value, startIndex, bytes, 0, length);
            return Order(bytes, endianness);
        }
    }
}
