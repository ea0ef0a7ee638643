namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// The SBAS page of the Spire receiver: which SBAS system it tracks (CFG-SBAS).
    /// </summary>
    public class SbasSettingsConfiguration : Ublox.SbasConfiguration
    {
    }
}
