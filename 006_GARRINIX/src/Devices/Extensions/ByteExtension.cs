namespace GARRINIX
{
    public static class ByteExtension
    {
        /// <summary>
        /// Whether bit <paramref name="bit"/> (0 is the least significant) is set.
        /// </summary>
        public static bool IsBitSet(this byte value, int bit) => (value & (1 << bit)) != 0;

        /// <summary>
        /// The value with bit <paramref name="bit"/> (0 is the least significant) turned on or off.
        /// </summary>
        public static byte SetBit(this byte value, int bit, bool on) => on ? (byte)(value | (1 << bit)) : (byte)(value & ~(1 << bit));
    }
}
