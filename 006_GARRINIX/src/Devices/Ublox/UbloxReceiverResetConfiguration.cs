namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// The reset page of a u-blox receiver: restores the factory settings, then the recommended
    /// defaults for its model, and saves them.
    /// </summary>
    public class UbloxReceiverResetConfiguration : ResetReceiverConfiguration
    {
    }
}
