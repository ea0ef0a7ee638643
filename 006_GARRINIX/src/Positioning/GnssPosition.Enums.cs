using GARRINIX.Geometry;

namespace GARRINIX.Positioning
{  
    /// <summary>
    /// These values are fixed explicitly so they stay stable when stored or compared.
    /// </summary>
    public enum PositionSourceType
    {
        Unknown = 0,
        UserDefined = 1,
        IntegratedSystem = 2,
        ExternalGnssReceiver = 3,
        NetworkLocationProvider = 4,
        MockLocation = 5,
    }
    //ExternalGnssReceiver  Could be NTRIP, Receiver Based (Ublox, Hemisphere, etc)
    //NetworkLocationProvider  = GPS, Cellular, On Device (Android, iOS, etc)

    public enum Direction
    {
        North,
        East,
        South,
        West,
        Unknown,
    }

    /// <summary>
    /// Values 0 to 8 follow the usual NMEA GGA fix-quality codes; WAAS, at 9, has no such standard
    /// code here.
    /// </summary>
    public enum FixQuality
    {
        /// <summary>
        /// Invalid
        /// </summary>
        Invalid = 0,
        /// <summary>
        /// Fix (SPS)
        /// </summary>
        GPS = 1,

        /// <summary>
        /// DGPS fix
        /// </summary>
        DGPS = 2,
        
        /// <summary>
        /// Valid PPS
        /// </summary>
        PPS = 3,

        /// <summary>
        /// Real Time Kinematic fixed integers.
        /// </summary> 
        RTK = 4, 

        /// <summary>
        /// Real Time Kinematic floating integers.
        /// </summary>
        RTKFloat = 5, 
       
        /// <summary>
        /// DeadReckoning Mode, fix valid (Only in U-Blox M8N receivers)
        /// </summary>
        DeadReckoning = 6,

        /// <summary>
        /// Manual Input Mode
        /// </summary>
        Manual = 7,
       
        Simulation = 8,
        WAAS = 9
    }

    /// <summary>
    /// Unknown is 0, so a default-initialized FixType is Unknown, not NotAvailable.
    /// </summary>
    public enum FixType
    {
        NotAvailable = 1,
        TwoDimensional = 2,
        ThreeDimensional = 3,
        Unknown = 0,
    }

    /// <summary>
    /// Disabled is 0, so a default-initialized status is Disabled.
    /// </summary>
    public enum GnssPositionStatus
    {
        Disabled = 0,
        Ready,
        Initializing,
        NoData,
        Unknown
    }
}
