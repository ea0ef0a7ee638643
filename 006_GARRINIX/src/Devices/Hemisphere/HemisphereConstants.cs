/*
 * Integer keys, enums and binary layouts for Hemisphere receivers. Group keys and configuration
 * keys are plain int constants whose ranges overlap, since 1 is both NmeaGroup and NmeaStrings.
 * SubscriptionFeatures is the only [Flags] enum here, and its composite members are masks over its
 * single bits. BinaryMessageHeader fixes its field offsets with explicit layout.
 */
using GARRINIX.Devices;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GARRINIX.Devices.Hemisphere
{
    public static class HemisphereConfigurationGroups
    {
        public const int MainGroup = -1;
        public const int NmeaGroup = 1;
        public const int Advanced = 2; 
        public const int Subscriptions = 3; 
    }

    public static class HemisphereConfigurations
    {		
        /// <summary>
        /// Keys run from 0 to 15 and none is repeated, so a new configuration needs a number not
        /// yet used here.
        /// </summary>
        public const int Environment = 0;
        public const int NmeaStrings = 1;
        public const int UpdateRate = 2;
        public const int BaudRate = 3;
        public const int Mask = 4;
        public const int Mode = 5;
        public const int BinaryMessages = 6;
        public const int ResetReceiver = 7;
        public const int SBAS = 8;
        public const int NmeaTalker = 9;
        public const int NmeaPrecision = 10;
        public const int FirmwareUpdate = 11;
        public const int BatteryReport = 12;
        public const int Subscription = 13;
        public const int SubscriptionsAvailable = 14;
        public const int SubscriptionApplyCode = 15;
	}

    public enum HemisphereNavMode
    {
        NoFix = 0,
        Fix2DNoDiff = 1,
        Fix3DNoDiff = 2,
        Fix2DDiff = 3,
        Fix3DDiff = 4,
        RtkFloat = 5,
        RtkFixed = 6,
        Manual = 7,
    }

    public enum CorrectionSourceType
    {
        None = 0,
        SBAS = 1,
        CMR = 2,
        DFX = 3,
        EDIF = 4,
        ROX = 5,
        RTCM2 = 6,
        RTCM3 = 7,
        RTCM_23 = 8,
        ARTK = 9,
        ATLAS = 10,
        BEIDOU = 11,
        NTRIP_CONNECTING = 12,
        NTRIP = 13,
        ALTPPP = 14,
        B2BPPP = 15,
        QZSCLAS = 16,
        /// <summary>
        /// This enum has no [Flags], so ALL is the ordinary value 17 and not a combination of the
        /// other sources.
        /// </summary>
        ALL = 17,
    }

    public enum Port
    {
        /// <summary>
        /// The Description text can be read through reflection, which gives "Serial" for PORTB, for
        /// example.
        /// </summary>
        [Description("Bluetooth")]
        PORTA = 0,
        [Description("Serial")]
        PORTB = 1,
        [Description("USB")]
        PORTU = 2,
    }

    /// <summary>
    /// 0x200 is unused; 0x80 is RtkCorrections, a synthetic subscription every receiver has. The composite members below are masks meant for testing with
    /// HasFlag or bitwise AND.
    /// </summary>
    [Flags]
    public enum SubscriptionFeatures
    {
        None = 0,
        TwentyHertz = 0x1,
        EDif = 0x2,
        RtkRoverBaseRawOut = 0x4,
        RtkBaseRawOut = 0x8,
        RawOut = 0x10,          //only support for MBs
        MultiFrequency = 0x20,  //Application Dependent, only R2 supports this today.
        MultiConstellation = 0x40,
        RtkCorrections = 0x80,
        
        Heading = 0x100,
        
        AtlasLBandTracking = 0x400,
        AtlasH10 = 0x800,
        AtlasH30 = 0x1000,
        AtlasBasic = 0x2000,
        AtlasOffshore = 0x4000, //Requires H30

        FiftyHertz = 0x8000,       //Requires an Eclipse receiver
        TenHertz = 0x10000,

        /// <summary>
        /// Equals 0x3861: 0x1 | 0x20 | 0x40 is 0x61, and the three Atlas bits are 0x3800. HasFlag
        /// with a composite is true only when all of its bits are set, so testing for any one of
        /// them needs (value &amp; mask) != 0.
        /// </summary>
        ActivableSubscriptions = TwentyHertz | MultiFrequency | MultiConstellation |
            AtlasH10 | AtlasH30 | AtlasBasic,

        /// <summary>
        /// Equals 0x1800. A value that holds only AtlasH30, ANDed with this mask, gives 0x1000,
        /// which is non-zero.
        /// </summary>
        ExpirableSubscriptions = AtlasH10 | AtlasH30,
        AllAtlas = AtlasH10 | AtlasH30 | AtlasBasic,
    }

    public enum JDiffXCommandTypes
    {
        AVAILABLE = 0,
        EXCLUDE = 1,
        INCLUDE = 2,
        SOURCE = 3,
        TYPE = 4,
    };

    public enum ReceiverEnvironment
    {
        OpenSky = 0,
        Forest = 1,
        Fast = 2,
        Custom = 3,
    }

    /// <summary>
    /// Values are implicit, from 0 for Base up to 13 for GloOff, so inserting a member renumbers
    /// every member after it.
    /// </summary>
    public enum JMode
    {
        Base,
        FixLoc,
        Forest,
        GloFix,
        GpsOnly,
        L1Only,
        Mixed,
        NullNmea,
        SbasNoRtk,
        SbasR,
        SureTrack,
        TimeKeep,
        Tunnel,
        GloOff
    };

    public enum HemisphereNmeaSentences
    {
        D1,
        Dtm,
        Gbs,
        Gga,
        Gll,
        Gns,
        Grs,
        Gsa,
        Gst,
        Gsv,
        Rmc,
        Rre,
        Vtg,
        Zda
    };

    public enum GpsEngine
    {
        Unknown,
        DF4r,
        DF5r
    }

    /// <summary>
    /// Each member is a distinct bit, so downgrades combine with |; for example, OneHertz |
    /// BeidouOnly gives 0x11.
    /// </summary>
    public enum DowngradeFeatures
    {
        None = 0,
        OneHertz = 0x1,
        FiveHertz = 0x2,
        ZeroHertz = 0x4,
        ChinaGeofence = 0x8,
        BeidouOnly = 0x10,
        LowPerformance = 0x20,
    }

    public enum CaptureType
    { 
        Binary,
        Nmea,
    }

    //Messages that this library can process, also can be injested
    //for monitoring for transparent data.
    public enum HemisphereBinaryMessages
    {
        /// <summary>
        /// Members other than Handler carry their message number as their value, so 93 casts
        /// straight to Bin93. A number with no member still casts, but to an unnamed value.
        /// </summary>
        Handler = 0,
        Bin1 = 1,
        Bin35 = 35,
        Bin36 = 36,
        Bin65 = 65,
        Bin66 = 66,
        Bin76 = 76,
        Bin93 = 93,
        Bin94 = 94,
        Bin95 = 95,
        Bin96 = 96
    }

    public struct Binary1Message
    {
        public byte AgeOfDifferential;
        public byte NumberOfSatellites;
        public UInt16 GpsWeek;
        public double GpsTimeOfWeek;
        public double Latitude;
        public double Longitude;
        public float Height;
        public float VelocityNorth;
        public float VelocityEast;
        public float VelocityUp;
        public float StandardDeviationOfResiduals;
        public UInt16 NavMode;      //Note: This doesnt' have the expected value being populated.
        public UInt16 LongAgeOfDifferential;

        public UInt16 CheckSum;
    }

    /// <summary>
    /// ID takes bytes 0 and 1 and DataLength takes bytes 2 and 3, making a four-byte header whose
    /// offsets stay fixed whatever the declaration order.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct BinaryMessageHeader
    {
        [FieldOffset(0)]
        public UInt16 ID;
        [FieldOffset(2)]
        public UInt16 DataLength;
    }

    /// <summary>
    /// Each correction-source property has its own change event, so a listener must subscribe
    /// separately to each one it follows.
    /// </summary>
    public interface ICorrectedGeoLocator
    {
        CorrectionSourceType ActiveCorrectionSource { get; }
        CorrectionOption PreferredCorrection { get; }
        CorrectionSourceType RequestedCorrectionSource { get; }
        /// <summary>
        /// The fix quality of the receiver's current fix.
        /// </summary>
        GARRINIX.Positioning.FixQuality FixQuality { get; }
        event EventHandler ActiveCorrectionSourceChanged;
        event EventHandler PreferredCorrectionChanged;
        event EventHandler RequestedCorrectionSourceChanged;
    }
}
