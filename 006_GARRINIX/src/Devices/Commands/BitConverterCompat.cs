using System;
using System.Buffers.Binary;

namespace GARRINIX.Devices.Commands
{
    /// <summary>
    /// BitConverter over spans: reads the little-endian values of receiver binary messages,
    /// whatever the byte order of this machine.
    /// </summary>
    public static class BitConverterCompat
    {
        public static ushort ToUInt16(ReadOnlySpan<byte> value, int startIndex) =>
            BinaryPrimitives.ReadUInt16LittleEndian(value.Slice(startIndex));

        public static float ToSingle(ReadOnlySpan<byte> value, int startIndex) =>
            BinaryPrimitives.ReadSingleLittleEndian(value.Slice(startIndex));

        public static double ToDouble(ReadOnlySpan<byte> value, int startIndex) =>
            BinaryPrimitives.ReadDoubleLittleEndian(value.Slice(startIndex));

        /// <summary>
        /// The bytes from <paramref name="startIndex"/> on as hex pairs joined by '-', as
        /// <see cref="BitConverter.ToString(byte[], int)"/> writes them.
        /// </summary>
        public static string ToString(ReadOnlySpan<byte> value, int startIndex) =>
            BitConverter.ToString(value.Slice(startIndex).ToArray());
    }
}
