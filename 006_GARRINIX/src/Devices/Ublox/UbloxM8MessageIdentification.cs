namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// UBX message IDs of the configuration class (0x06) that are sent as polls with an empty
    /// payload.
    /// </summary>
    public static class UbloxM8MessageIdentification
    {
        public const byte CfgRateRequest = 0x08;
        public const byte CfgSbasPollRequest = 0x16;
        public const byte CfgGnssPollRequest = 0x3E;
    }
}
