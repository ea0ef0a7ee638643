namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// The reset page of the Spire receiver (a u-blox receiver).
    /// </summary>
    public class SpireResetConfiguration : Ublox.UbloxReceiverResetConfiguration
    {
    }
}
