namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// The NMEA version byte of CFG-NMEA: the version digits as hex (0x41 is 4.1).
    /// </summary>
    public enum NmeaVersionEnum : byte
    {
        V2_1 = 0x21,
        V2_3 = 0x23,
        V4_0 = 0x40,
        V4_1 = 0x41
    }
}
