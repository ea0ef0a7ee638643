namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Byte order of a multi-byte value on the wire; UBX payloads are little-endian.
    /// </summary>
    public enum Endianness
    {
        LittleEndian,
        BigEndian
    }
}
