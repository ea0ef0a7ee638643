/*
 * String constants for sentence identifiers, and enums for talkers, satellite selection and units.
 * The identifiers are plain strings, so matching with == is ordinal and case-sensitive, and "gga"
 * does not equal Gga.
 */
namespace GARRINIX.Nmea
{
    public static class NmeaStringMessages
    {
        public const string Gga = "GGA";
        public const string Gll = "GLL";
        public const string Gsa = "GSA";
        public const string Gsv = "GSV";
        public const string Rmc = "RMC";
        public const string Vtg = "VTG";
        public const string Zda = "ZDA";

        public const string Gns = "GNS";
        public const string Gbs = "GBS";
        public const string Rre = "RRE";
        public const string Gst = "GST";

        public const string Pelnero = "PJSI";
    
        public const string JascD1 = "RD1";
    
    }

    /// <summary>
    /// Gp is 0 here, while the u-blox NmeaTalkerIds enum puts Auto at 0.
    /// </summary>
    public enum NmeaTalker
    {
        Gp,
        Gn,
        Gl,
        Ga,
        Gb
    }

    public enum SatelliteSelection
    {
        Manual,
        Automatic,
    }

    public enum NmeaUnit
    {
        Feet,
        Meters,
        Unknown,
    }
}
