/*
 * Keys, enums and bit masks for u-blox receivers. Group keys and configuration keys share numbers,
 * so 0 names both NmeaLoggingGroupKey and NmeaMessages, and a key means something only together
 * with its kind. Several enums set a byte, short or uint underlying type, which bounds the values
 * they can hold. The [Flags] enums combine with |.
 */
using System;
using System.Linq;

namespace GARRINIX.Devices.Ublox
{
    public static class UbloxConfigurationKeys
    {
        public const int MainGroup = -1;
		
        public const int NmeaLoggingGroupKey = 0;
        public const int AdvancedGroupKey = 1;

		public const int NmeaMessages = 0;
		public const int UpdateRate = 1;
		public const int Environment = 2;
		public const int Sbas = 3;
		public const int SbasUsage = 4;
		public const int MaskAngle = 5;
		public const int StaticHoldThreshold = 6;
		public const int Constellation = 7;
        public const int ResetReceiver = 8;
        public const int NmeaTalker = 9;
    }

    public enum UbloxReceiverType
    {
        Unknown,
        M8N,
        M8T
    }

    /// <summary>
    /// Values are explicit and out of declaration order (Gga is 0, Gbq is 68), so sorting by value
    /// gives a different order from the listed one.
    /// </summary>
    public enum UbloxNmeaMessages : byte
    {
        Dtm = 10,
        Gbq = 68,
        Gbs = 9,
        Gga = 0,
        Gll = 1,
        Glq = 67,
        Gnq = 66,
        Gns = 13,
        Gpq = 64,
        Grs = 6,
        Gsa = 2,
        Gst = 7,
        Gsv = 3,
        Rmc = 4,
        Txt = 65,
        Vlw = 15,
        Vtg = 5,
        Zda = 8,
    }

    /// <summary>
    /// Flags stored in a short; InUbx | InNmea | InRtcm gives 0x0007.
    /// </summary>
    [Flags]
    public enum InProtoMask : short
    {
        InUbx = 0x0001,
        InNmea = 0x0002,
        InRtcm = 0x0004,
    }

    [Flags]
    public enum OutPortProtoMask : short
    {
        OutUbx  = 0x0001,
        OutNmea = 0x0002,
    }

    public enum UbloxPlatform
    {
        Portable = 0,
        Stationary = 2,
        Pedestrian = 3,
        Automotive = 4,
        Sea = 5,
        Airborne1G = 6,
        Airborne2G = 7,
        Airborne4G = 8
    }

    /// <summary>
    /// Bits combine with |; for example, DynModel | MinEl | Utc gives 0x0403.
    /// </summary>
    [Flags]
    public enum Nav5Bitfield
    {
        DynModel = 0x0001,
        MinEl = 0x0002,
        PosFixMode = 0x0004,
        DrLim = 0x0008,
        PosMask = 0x0010,
        TimeMask = 0x0020,
        StaticHoldMask = 0x0040,
        DgpsMask = 0x0080,
        CnoThreshold = 0x0100,
        Utc = 0x0400
    }

    /// <summary>
    /// Only Unknown has an explicit number; the rest follow as 1, 2 and 3, so Auto2D3D is 3.
    /// </summary>
    public enum PositionFixingMode
    {
        Unknown = 0,
        TwoDimOnly,
        ThreeDimOnly,
        Auto2D3D,
    }

    /// <summary>
    /// Byte flags; all three set together give 7.
    /// </summary>
    [Flags]
    public enum SbasUsage : byte
    {
        None = 0,
        Range = 1,
        DiffCorr = 2,
        Integrity = 4
    }

    // SBAS PRN #120 - 151
    [Flags]
    public enum SbasScanMode1Prn : uint
    {
        /// <summary>
        /// Each PRN takes bit (PRN - 120), so Prn120 is bit 0 and Prn135 is 1 &lt;&lt; 15, which is
        /// 0x8000.
        /// </summary>
        Prn120 = 0x00000001,
        Prn121 = 0x00000002,
        Prn122 = 0x00000004,
        Prn123 = 0x00000008,
        Prn124 = 0x00000010,
        Prn125 = 0x00000020,
        Prn126 = 0x00000040,
        Prn127 = 0x00000080,
        Prn128 = 0x00000100,
        Prn129 = 0x00000200,
        Prn130 = 0x00000400,
        Prn131 = 0x00000800,
        Prn132 = 0x00001000,
        Prn133 = 0x00002000,
        Prn134 = 0x00004000,
        Prn135 = 0x00008000,
        Prn136 = 0x00010000,
        Prn137 = 0x00020000,
        Prn138 = 0x00040000,
        Prn139 = 0x00080000,
        Prn140 = 0x00100000,
        Prn141 = 0x00200000,
        Prn142 = 0x00400000,
        Prn143 = 0x00800000,
        Prn144 = 0x01000000,
        Prn145 = 0x02000000,
        Prn146 = 0x04000000,
        Prn147 = 0x08000000,
        Prn148 = 0x10000000,
        Prn149 = 0x20000000,
        Prn150 = 0x40000000,
        /// <summary>
        /// Bit 31 for Prn151 is 0x80000000, which fits only because the underlying type is uint
        /// rather than int.
        /// </summary>
        Prn151 = 0x80000000
    }

    public enum GnssConstellations
    {
        Gps = 0,
        Sbas = 1,
        Galileo = 2,
        BeiDou = 3,
        Imes = 4,
        Qzss = 5,
        Glonass = 6
    }

    /// <summary>
    /// Auto comes first and is therefore 0, the default value of an uninitialised field of this
    /// type.
    /// </summary>
    public enum NmeaTalkerIds
    {
        Auto,
        Gp,
        Gl,
        Gn,
        Ga,
        Gb
    }

    public enum UbloxUtcStandard
    {
        Unspecified = 0,    //Automatic: Receiver selects based on GNSS configuration (see GPS_TYPE)
        USNO = 3,
        GLONASS = 6,        //Derived from GLONASS
        BeiDou = 7,         //Derived from BeiDou; Chinese UTC (NTSC, 2013)
    }
}
