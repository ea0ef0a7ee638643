namespace GARRINIX.Nmea
{
    /// <summary>
    /// The error budget of a receiver, used to turn dilutions of precision into error estimates.
    /// </summary>
    public sealed class GnssErrorSourceSettings
    {
        /// <summary>
        /// User equivalent range error, meters (one sigma).
        /// </summary>
        public double UERE { get; set; }
    }
}
