namespace GARRINIX
{
    public static class ByteExtension
    {
        /// <summary>
        /// Whether bit <paramref name="bit"/> (0 is the least significant) is set.
        /// </summary>
        public static bool IsBitSet(this byte value, int bit) => (value & (1 << bit)) != 0;
    }
}
