namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// The correction source page of the Spire receiver: which SBAS data (ranging, differential
    /// corrections, integrity) it applies, SBAS being its only correction source.
    /// </summary>
    public class CorrectionSourceConfiguration : Ublox.SbasUsageConfiguration
    {
    }
}
