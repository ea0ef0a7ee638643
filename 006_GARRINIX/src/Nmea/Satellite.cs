namespace GARRINIX.Nmea
{
    /// <summary>
    /// One satellite in view, as a GSV sentence reports it.
    /// </summary>
    public sealed class Satellite
    {
        public Satellite(int id, int elevation, int azimuth, int signalToNoiseRatio, string talker)
        {
            Id = id;
            Elevation = elevation;
            Azimuth = azimuth;
            SignalToNoiseRatio = signalToNoiseRatio;
            Talker = talker;
        }

        /// <summary>
        /// The PRN number.
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// Degrees above the horizon.
        /// </summary>
        public int Elevation { get; }

        /// <summary>
        /// Degrees from true north.
        /// </summary>
        public int Azimuth { get; }

        /// <summary>
        /// dB-Hz; -1 when the satellite is not tracked.
        /// </summary>
        public int SignalToNoiseRatio { get; }

        /// <summary>
        /// The talker of the sentence, e.g. "GP" or "GL", which tells the constellation.
        /// </summary>
        public string Talker { get; }
    }
}
