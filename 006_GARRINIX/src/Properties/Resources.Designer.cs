namespace GARRINIX.Properties {
    using System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GARRINIX.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Abr_E {
            get {
                return ResourceManager.GetString("Abr_E", resourceCulture);
            }
        }
        
        public static string Abr_N {
            get {
                return ResourceManager.GetString("Abr_N", resourceCulture);
            }
        }
        
        public static string Abr_S {
            get {
                return ResourceManager.GetString("Abr_S", resourceCulture);
            }
        }
        
        public static string Abr_W {
            get {
                return ResourceManager.GetString("Abr_W", resourceCulture);
            }
        }
        
        public static string Active {
            get {
                return ResourceManager.GetString("Active", resourceCulture);
            }
        }
        
        public static string ActiveConstellationsDescription {
            get {
                return ResourceManager.GetString("ActiveConstellationsDescription", resourceCulture);
            }
        }
        
        public static string ActiveGNSSConstellations {
            get {
                return ResourceManager.GetString("ActiveGNSSConstellations", resourceCulture);
            }
        }
        
        public static string AdvancedConfigGroup {
            get {
                return ResourceManager.GetString("AdvancedConfigGroup", resourceCulture);
            }
        }
        
        public static string AdvancedConfigurationGroup {
            get {
                return ResourceManager.GetString("AdvancedConfigurationGroup", resourceCulture);
            }
        }
        
        public static string Auto {
            get {
                return ResourceManager.GetString("Auto", resourceCulture);
            }
        }
        
        public static string Automotive {
            get {
                return ResourceManager.GetString("Automotive", resourceCulture);
            }
        }
        
        public static string AutomotiveDescription {
            get {
                return ResourceManager.GetString("AutomotiveDescription", resourceCulture);
            }
        }
        
        public static string AutoSBASDescription {
            get {
                return ResourceManager.GetString("AutoSBASDescription", resourceCulture);
            }
        }
        
        public static string AutoTalkerIdDescription {
            get {
                return ResourceManager.GetString("AutoTalkerIdDescription", resourceCulture);
            }
        }
        
        public static string Base {
            get {
                return ResourceManager.GetString("Base", resourceCulture);
            }
        }
        
        public static string BaseDescription {
            get {
                return ResourceManager.GetString("BaseDescription", resourceCulture);
            }
        }
        
        public static string BaudRate {
            get {
                return ResourceManager.GetString("BaudRate", resourceCulture);
            }
        }
        
        public static string Bin1Description {
            get {
                return ResourceManager.GetString("Bin1Description", resourceCulture);
            }
        }
        
        public static string Bin65Description {
            get {
                return ResourceManager.GetString("Bin65Description", resourceCulture);
            }
        }
        
        public static string Bin66Description {
            get {
                return ResourceManager.GetString("Bin66Description", resourceCulture);
            }
        }
        
        public static string Bin76Description {
            get {
                return ResourceManager.GetString("Bin76Description", resourceCulture);
            }
        }
        
        public static string Bin95Desciption {
            get {
                return ResourceManager.GetString("Bin95Desciption", resourceCulture);
            }
        }
        
        public static string Bin96Description {
            get {
                return ResourceManager.GetString("Bin96Description", resourceCulture);
            }
        }
        
        public static string BinaryMessages {
            get {
                return ResourceManager.GetString("BinaryMessages", resourceCulture);
            }
        }
        
        public static string BinaryMessagesDescription {
            get {
                return ResourceManager.GetString("BinaryMessagesDescription", resourceCulture);
            }
        }
        
        public static string Bluetooth {
            get {
                return ResourceManager.GetString("Bluetooth", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string CasterAddress {
            get {
                return ResourceManager.GetString("CasterAddress", resourceCulture);
            }
        }
        
        public static string Centimeters {
            get {
                return ResourceManager.GetString("Centimeters", resourceCulture);
            }
        }
        
        public static string Configurations {
            get {
                return ResourceManager.GetString("Configurations", resourceCulture);
            }
        }
        
        public static string Count {
            get {
                return ResourceManager.GetString("Count", resourceCulture);
            }
        }
        
        public static string CubicCentimeters {
            get {
                return ResourceManager.GetString("CubicCentimeters", resourceCulture);
            }
        }
        
        public static string CubicInches {
            get {
                return ResourceManager.GetString("CubicInches", resourceCulture);
            }
        }
        
        public static string Custom {
            get {
                return ResourceManager.GetString("Custom", resourceCulture);
            }
        }
        
        public static string CustomEnvironmentDescription {
            get {
                return ResourceManager.GetString("CustomEnvironmentDescription", resourceCulture);
            }
        }
        
        public static string DatumReferenceNmeaMessage {
            get {
                return ResourceManager.GetString("DatumReferenceNmeaMessage", resourceCulture);
            }
        }
        
        public static string DecimalDegreesDisplayText {
            get {
                return ResourceManager.GetString("DecimalDegreesDisplayText", resourceCulture);
            }
        }
        
        public static string Degrees {
            get {
                return ResourceManager.GetString("Degrees", resourceCulture);
            }
        }
        
        public static string DegreesCelcius {
            get {
                return ResourceManager.GetString("DegreesCelcius", resourceCulture);
            }
        }
        
        public static string DegreesFarenheit {
            get {
                return ResourceManager.GetString("DegreesFarenheit", resourceCulture);
            }
        }
        
        public static string DegreesMinutesDisplayText {
            get {
                return ResourceManager.GetString("DegreesMinutesDisplayText", resourceCulture);
            }
        }
        
        public static string DegreesMinutesSecondsDisplayText {
            get {
                return ResourceManager.GetString("DegreesMinutesSecondsDisplayText", resourceCulture);
            }
        }
        
        public static string DifferentialCorrections {
            get {
                return ResourceManager.GetString("DifferentialCorrections", resourceCulture);
            }
        }
        
        public static string DifferentialCorrectionsDescription {
            get {
                return ResourceManager.GetString("DifferentialCorrectionsDescription", resourceCulture);
            }
        }
        
        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }
        
        public static string DownloadMountPoints {
            get {
                return ResourceManager.GetString("DownloadMountPoints", resourceCulture);
            }
        }
        
        public static string EgnosDescription {
            get {
                return ResourceManager.GetString("EgnosDescription", resourceCulture);
            }
        }
        
        public static string ElevationMaskAngle {
            get {
                return ResourceManager.GetString("ElevationMaskAngle", resourceCulture);
            }
        }
        
        public static string ElevationMaskAngleDescription {
            get {
                return ResourceManager.GetString("ElevationMaskAngleDescription", resourceCulture);
            }
        }
        
        public static string EmulatorAlreadyRunning {
            get {
                return ResourceManager.GetString("EmulatorAlreadyRunning", resourceCulture);
            }
        }
        
        public static string Environment {
            get {
                return ResourceManager.GetString("Environment", resourceCulture);
            }
        }
        
        public static string EnvironmentDescription {
            get {
                return ResourceManager.GetString("EnvironmentDescription", resourceCulture);
            }
        }
        
        public static string FactoryReset {
            get {
                return ResourceManager.GetString("FactoryReset", resourceCulture);
            }
        }
        
        public static string FactoryResetDescription {
            get {
                return ResourceManager.GetString("FactoryResetDescription", resourceCulture);
            }
        }
        
        public static string FactoryResetWarning {
            get {
                return ResourceManager.GetString("FactoryResetWarning", resourceCulture);
            }
        }
        
        public static string FailedToEnableNmea {
            get {
                return ResourceManager.GetString("FailedToEnableNmea", resourceCulture);
            }
        }
        
        public static string FailedToInitiateNtripConnection {
            get {
                return ResourceManager.GetString("FailedToInitiateNtripConnection", resourceCulture);
            }
        }
        
        public static string FailedToReceiveGga {
            get {
                return ResourceManager.GetString("FailedToReceiveGga", resourceCulture);
            }
        }
        
        public static string FailedToRefreshConfigurationFormat {
            get {
                return ResourceManager.GetString("FailedToRefreshConfigurationFormat", resourceCulture);
            }
        }
        
        public static string FailedToRefreshConfigurations {
            get {
                return ResourceManager.GetString("FailedToRefreshConfigurations", resourceCulture);
            }
        }
        
        public static string FailedToRefreshEnvironment {
            get {
                return ResourceManager.GetString("FailedToRefreshEnvironment", resourceCulture);
            }
        }
        
        public static string FailedToRefreshFormat {
            get {
                return ResourceManager.GetString("FailedToRefreshFormat", resourceCulture);
            }
        }
        
        public static string FailedToSave {
            get {
                return ResourceManager.GetString("FailedToSave", resourceCulture);
            }
        }
        
        public static string FailedToSaveUpdateRate {
            get {
                return ResourceManager.GetString("FailedToSaveUpdateRate", resourceCulture);
            }
        }
        
        public static string FailedToSetUpdateRate {
            get {
                return ResourceManager.GetString("FailedToSetUpdateRate", resourceCulture);
            }
        }
        
        public static string Fast {
            get {
                return ResourceManager.GetString("Fast", resourceCulture);
            }
        }
        
        public static string FastDescription {
            get {
                return ResourceManager.GetString("FastDescription", resourceCulture);
            }
        }
        
        public static string Feet {
            get {
                return ResourceManager.GetString("Feet", resourceCulture);
            }
        }
        
        public static string FeetPerSecond {
            get {
                return ResourceManager.GetString("FeetPerSecond", resourceCulture);
            }
        }
        
        public static string FixLocMode {
            get {
                return ResourceManager.GetString("FixLocMode", resourceCulture);
            }
        }
        
        public static string FixLocModeDescription {
            get {
                return ResourceManager.GetString("FixLocModeDescription", resourceCulture);
            }
        }
        
        public static string FixType2D {
            get {
                return ResourceManager.GetString("FixType2D", resourceCulture);
            }
        }
        
        public static string FixType3D {
            get {
                return ResourceManager.GetString("FixType3D", resourceCulture);
            }
        }
        
        public static string FixTypeNotAvailable {
            get {
                return ResourceManager.GetString("FixTypeNotAvailable", resourceCulture);
            }
        }
        
        public static string Forest {
            get {
                return ResourceManager.GetString("Forest", resourceCulture);
            }
        }
        
        public static string ForestEnvironmentDescription {
            get {
                return ResourceManager.GetString("ForestEnvironmentDescription", resourceCulture);
            }
        }
        
        public static string ForestModeDescription {
            get {
                return ResourceManager.GetString("ForestModeDescription", resourceCulture);
            }
        }
        
        public static string GaganDescription {
            get {
                return ResourceManager.GetString("GaganDescription", resourceCulture);
            }
        }
        
        public static string GBSNMMEADescription {
            get {
                return ResourceManager.GetString("GBSNMMEADescription", resourceCulture);
            }
        }
        
        public static string GenericNmeaReceiver {
            get {
                return ResourceManager.GetString("GenericNmeaReceiver", resourceCulture);
            }
        }
        
        public static string GeodeReceiverName {
            get {
                return ResourceManager.GetString("GeodeReceiverName", resourceCulture);
            }
        }
        
        public static string GGANmeaDescription {
            get {
                return ResourceManager.GetString("GGANmeaDescription", resourceCulture);
            }
        }
        
        public static string GllNmeaDescription {
            get {
                return ResourceManager.GetString("GllNmeaDescription", resourceCulture);
            }
        }
        
        public static string GlofixMode {
            get {
                return ResourceManager.GetString("GlofixMode", resourceCulture);
            }
        }
        
        public static string GloFixModeDescription {
            get {
                return ResourceManager.GetString("GloFixModeDescription", resourceCulture);
            }
        }
        
        public static string GLONASS {
            get {
                return ResourceManager.GetString("GLONASS", resourceCulture);
            }
        }
        
        public static string GLONASSDescription {
            get {
                return ResourceManager.GetString("GLONASSDescription", resourceCulture);
            }
        }
        
        public static string GLTalkerDescription {
            get {
                return ResourceManager.GetString("GLTalkerDescription", resourceCulture);
            }
        }
        
        public static string GnsNmeaDescription {
            get {
                return ResourceManager.GetString("GnsNmeaDescription", resourceCulture);
            }
        }
        
        public static string GNSS {
            get {
                return ResourceManager.GetString("GNSS", resourceCulture);
            }
        }
        
        public static string GnssConstellations {
            get {
                return ResourceManager.GetString("GnssConstellations", resourceCulture);
            }
        }
        
        public static string GnssConstellationsDescription {
            get {
                return ResourceManager.GetString("GnssConstellationsDescription", resourceCulture);
            }
        }
        
        public static string GnssPosition_InvalidFormatString {
            get {
                return ResourceManager.GetString("GnssPosition_InvalidFormatString", resourceCulture);
            }
        }
        
        public static string GNTalkerIdDescription {
            get {
                return ResourceManager.GetString("GNTalkerIdDescription", resourceCulture);
            }
        }
        
        public static string GPS {
            get {
                return ResourceManager.GetString("GPS", resourceCulture);
            }
        }
        
        public static string GpsDescription {
            get {
                return ResourceManager.GetString("GpsDescription", resourceCulture);
            }
        }
        
        public static string GpsOnlyMode {
            get {
                return ResourceManager.GetString("GpsOnlyMode", resourceCulture);
            }
        }
        
        public static string GpsOnlyModeDescription {
            get {
                return ResourceManager.GetString("GpsOnlyModeDescription", resourceCulture);
            }
        }
        
        public static string GPTalkerDescription {
            get {
                return ResourceManager.GetString("GPTalkerDescription", resourceCulture);
            }
        }
        
        public static string GPTalkerIdDescription {
            get {
                return ResourceManager.GetString("GPTalkerIdDescription", resourceCulture);
            }
        }
        
        public static string Grams {
            get {
                return ResourceManager.GetString("Grams", resourceCulture);
            }
        }

        public static string GrsNmeaDescription {
            get {
                return ResourceManager.GetString("GrsNmeaDescription", resourceCulture);
            }
        }

        public static string GSANmeaDescription {
            get {
                return ResourceManager.GetString("GSANmeaDescription", resourceCulture);
            }
        }
        
        public static string GSTNmeaDescription {
            get {
                return ResourceManager.GetString("GSTNmeaDescription", resourceCulture);
            }
        }
        
        public static string GSVNmeaDescription {
            get {
                return ResourceManager.GetString("GSVNmeaDescription", resourceCulture);
            }
        }

        public static string HardReset {
            get {
                return ResourceManager.GetString("HardReset", resourceCulture);
            }
        }

        public static string Inches {
            get {
                return ResourceManager.GetString("Inches", resourceCulture);
            }
        }
        
        public static string InternalGNSS {
            get {
                return ResourceManager.GetString("InternalGNSS", resourceCulture);
            }
        }
        
        public static string InvalidMountpointError {
            get {
                return ResourceManager.GetString("InvalidMountpointError", resourceCulture);
            }
        }
        
        public static string InvalidMountPointException {
            get {
                return ResourceManager.GetString("InvalidMountPointException", resourceCulture);
            }
        }
        
        public static string InvalidUnitForSpeed {
            get {
                return ResourceManager.GetString("InvalidUnitForSpeed", resourceCulture);
            }
        }
        
        public static string Kilograms {
            get {
                return ResourceManager.GetString("Kilograms", resourceCulture);
            }
        }
        
        public static string Kilometers {
            get {
                return ResourceManager.GetString("Kilometers", resourceCulture);
            }
        }
        
        public static string KilometersPerHour {
            get {
                return ResourceManager.GetString("KilometersPerHour", resourceCulture);
            }
        }
        
        public static string Knots {
            get {
                return ResourceManager.GetString("Knots", resourceCulture);
            }
        }
        
        public static string KnotsStr {
            get {
                return ResourceManager.GetString("KnotsStr", resourceCulture);
            }
        }
        
        public static string KphFormat {
            get {
                return ResourceManager.GetString("KphFormat", resourceCulture);
            }
        }
        
        public static string L1OnlyMode {
            get {
                return ResourceManager.GetString("L1OnlyMode", resourceCulture);
            }
        }
        
        public static string L1OnlyModeDescription {
            get {
                return ResourceManager.GetString("L1OnlyModeDescription", resourceCulture);
            }
        }
        
        public static string LostNtripConnectionError {
            get {
                return ResourceManager.GetString("LostNtripConnectionError", resourceCulture);
            }
        }
        
        public static string MaskAngle {
            get {
                return ResourceManager.GetString("MaskAngle", resourceCulture);
            }
        }
        
        public static string MaskAngleDescription {
            get {
                return ResourceManager.GetString("MaskAngleDescription", resourceCulture);
            }
        }
        
        public static string Meter {
            get {
                return ResourceManager.GetString("Meter", resourceCulture);
            }
        }
        
        public static string MeterPerSecondFormat {
            get {
                return ResourceManager.GetString("MeterPerSecondFormat", resourceCulture);
            }
        }
        
        public static string MetersPerSecond {
            get {
                return ResourceManager.GetString("MetersPerSecond", resourceCulture);
            }
        }
        
        public static string MicroSeconds {
            get {
                return ResourceManager.GetString("MicroSeconds", resourceCulture);
            }
        }
        
        public static string Miles {
            get {
                return ResourceManager.GetString("Miles", resourceCulture);
            }
        }
        
        public static string MilesPerHour {
            get {
                return ResourceManager.GetString("MilesPerHour", resourceCulture);
            }
        }
        
        public static string Milliseconds {
            get {
                return ResourceManager.GetString("Milliseconds", resourceCulture);
            }
        }
        
        public static string MixedMode {
            get {
                return ResourceManager.GetString("MixedMode", resourceCulture);
            }
        }
        
        public static string MixedModeDescription {
            get {
                return ResourceManager.GetString("MixedModeDescription", resourceCulture);
            }
        }
        
        public static string MountPoint {
            get {
                return ResourceManager.GetString("MountPoint", resourceCulture);
            }
        }
        
        public static string MountPoints {
            get {
                return ResourceManager.GetString("MountPoints", resourceCulture);
            }
        }
        
        public static string MsasDescription {
            get {
                return ResourceManager.GetString("MsasDescription", resourceCulture);
            }
        }
        
        public static string NauticalMiles {
            get {
                return ResourceManager.GetString("NauticalMiles", resourceCulture);
            }
        }
        
        public static string NMEADataTimeout {
            get {
                return ResourceManager.GetString("NMEADataTimeout", resourceCulture);
            }
        }
        
        public static string NmeaIsComingAtVariableRate {
            get {
                return ResourceManager.GetString("NmeaIsComingAtVariableRate", resourceCulture);
            }
        }
        
        public static string NmeaLogging {
            get {
                return ResourceManager.GetString("NmeaLogging", resourceCulture);
            }
        }
        
        public static string NMEALoggingConfigGroup {
            get {
                return ResourceManager.GetString("NMEALoggingConfigGroup", resourceCulture);
            }
        }
        
        public static string NMEAMessages {
            get {
                return ResourceManager.GetString("NMEAMessages", resourceCulture);
            }
        }
        
        public static string NMEAMessagesDescription {
            get {
                return ResourceManager.GetString("NMEAMessagesDescription", resourceCulture);
            }
        }
        
        public static string NmeaParseFailMessage {
            get {
                return ResourceManager.GetString("NmeaParseFailMessage", resourceCulture);
            }
        }
        
        public static string NmeaPrecisionConfiguration {
            get {
                return ResourceManager.GetString("NmeaPrecisionConfiguration", resourceCulture);
            }
        }
        
        public static string NmeaPrecisionDescription {
            get {
                return ResourceManager.GetString("NmeaPrecisionDescription", resourceCulture);
            }
        }
        
        public static string NMEASentences {
            get {
                return ResourceManager.GetString("NMEASentences", resourceCulture);
            }
        }
        
        public static string NMEASentencesDescription {
            get {
                return ResourceManager.GetString("NMEASentencesDescription", resourceCulture);
            }
        }
        
        public static string NmeaString_ChecksumCannotBeParsed {
            get {
                return ResourceManager.GetString("NmeaString_ChecksumCannotBeParsed", resourceCulture);
            }
        }
        
        public static string NmeaTalkerId {
            get {
                return ResourceManager.GetString("NmeaTalkerId", resourceCulture);
            }
        }
        
        public static string NmeaTalkerIdDescription {
            get {
                return ResourceManager.GetString("NmeaTalkerIdDescription", resourceCulture);
            }
        }
        
        public static string NMEATimeKeep {
            get {
                return ResourceManager.GetString("NMEATimeKeep", resourceCulture);
            }
        }
        
        public static string NmeaTimeKeepDescription {
            get {
                return ResourceManager.GetString("NmeaTimeKeepDescription", resourceCulture);
            }
        }
        
        public static string NoLoggingEnabled {
            get {
                return ResourceManager.GetString("NoLoggingEnabled", resourceCulture);
            }
        }
        
        public static string NtripCasterInvalid {
            get {
                return ResourceManager.GetString("NtripCasterInvalid", resourceCulture);
            }
        }
        
        public static string NTRIPConfiguration {
            get {
                return ResourceManager.GetString("NTRIPConfiguration", resourceCulture);
            }
        }
        
        public static string NtripConfigurationGroup {
            get {
                return ResourceManager.GetString("NtripConfigurationGroup", resourceCulture);
            }
        }
        
        public static string NTRIPConnection {
            get {
                return ResourceManager.GetString("NTRIPConnection", resourceCulture);
            }
        }
        
        public static string NtripUnauthorized {
            get {
                return ResourceManager.GetString("NtripUnauthorized", resourceCulture);
            }
        }
        
        public static string NullNmeaMode {
            get {
                return ResourceManager.GetString("NullNmeaMode", resourceCulture);
            }
        }
        
        public static string NULLNmeaModeDescription {
            get {
                return ResourceManager.GetString("NULLNmeaModeDescription", resourceCulture);
            }
        }
        
        public static string NumberFormatOptional1Decimal {
            get {
                return ResourceManager.GetString("NumberFormatOptional1Decimal", resourceCulture);
            }
        }
        
        public static string NumberFormatOptional2Decimal {
            get {
                return ResourceManager.GetString("NumberFormatOptional2Decimal", resourceCulture);
            }
        }
        
        public static string Off {
            get {
                return ResourceManager.GetString("Off", resourceCulture);
            }
        }
        
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        public static string OpenSky {
            get {
                return ResourceManager.GetString("OpenSky", resourceCulture);
            }
        }
        
        public static string OpenSkyDescription {
            get {
                return ResourceManager.GetString("OpenSkyDescription", resourceCulture);
            }
        }
        
        public static string PasswordCap {
            get {
                return ResourceManager.GetString("PasswordCap", resourceCulture);
            }
        }
        
        public static string Pedestrian {
            get {
                return ResourceManager.GetString("Pedestrian", resourceCulture);
            }
        }
        
        public static string PedestrianDescription {
            get {
                return ResourceManager.GetString("PedestrianDescription", resourceCulture);
            }
        }
        
        public static string Percent {
            get {
                return ResourceManager.GetString("Percent", resourceCulture);
            }
        }
        
        public static string PerformanceNMEAReceiverType {
            get {
                return ResourceManager.GetString("PerformanceNMEAReceiverType", resourceCulture);
            }
        }
        
        public static string Port {
            get {
                return ResourceManager.GetString("Port", resourceCulture);
            }
        }
        
        public static string Portable {
            get {
                return ResourceManager.GetString("Portable", resourceCulture);
            }
        }
        
        public static string PortableDescription {
            get {
                return ResourceManager.GetString("PortableDescription", resourceCulture);
            }
        }
        
        public static string Pounds {
            get {
                return ResourceManager.GetString("Pounds", resourceCulture);
            }
        }
        
        public static string Ranging {
            get {
                return ResourceManager.GetString("Ranging", resourceCulture);
            }
        }
        
        public static string RangingDescription {
            get {
                return ResourceManager.GetString("RangingDescription", resourceCulture);
            }
        }
        
        public static string Rate10Hz {
            get {
                return ResourceManager.GetString("Rate10Hz", resourceCulture);
            }
        }
        
        public static string Rate1Hz {
            get {
                return ResourceManager.GetString("Rate1Hz", resourceCulture);
            }
        }
        
        public static string Rate20Hz {
            get {
                return ResourceManager.GetString("Rate20Hz", resourceCulture);
            }
        }
        
        public static string Rate2Hz {
            get {
                return ResourceManager.GetString("Rate2Hz", resourceCulture);
            }
        }
        
        public static string Rate4Hz {
            get {
                return ResourceManager.GetString("Rate4Hz", resourceCulture);
            }
        }
        
        public static string Rate5Hz {
            get {
                return ResourceManager.GetString("Rate5Hz", resourceCulture);
            }
        }
        
        public static string Rate5Sec {
            get {
                return ResourceManager.GetString("Rate5Sec", resourceCulture);
            }
        }
        
        public static string ReceiverMode {
            get {
                return ResourceManager.GetString("ReceiverMode", resourceCulture);
            }
        }
        
        public static string ReceiverModeDescription {
            get {
                return ResourceManager.GetString("ReceiverModeDescription", resourceCulture);
            }
        }
        
        public static string ReceiverReset {
            get {
                return ResourceManager.GetString("ReceiverReset", resourceCulture);
            }
        }
        
        public static string Reset_Receiver_Prompt {
            get {
                return ResourceManager.GetString("Reset_Receiver_Prompt", resourceCulture);
            }
        }
        
        public static string ResetReceiver {
            get {
                return ResourceManager.GetString("ResetReceiver", resourceCulture);
            }
        }
        
        public static string RestoreDefaults {
            get {
                return ResourceManager.GetString("RestoreDefaults", resourceCulture);
            }
        }
        
        public static string RMCNmeaDescription {
            get {
                return ResourceManager.GetString("RMCNmeaDescription", resourceCulture);
            }
        }
        
        public static string RRENmeaDescription {
            get {
                return ResourceManager.GetString("RRENmeaDescription", resourceCulture);
            }
        }
        
        public static string SBAS {
            get {
                return ResourceManager.GetString("SBAS", resourceCulture);
            }
        }
        
        public static string SBASConfigureWarning {
            get {
                return ResourceManager.GetString("SBASConfigureWarning", resourceCulture);
            }
        }
        
        public static string SBASDescription {
            get {
                return ResourceManager.GetString("SBASDescription", resourceCulture);
            }
        }
        
        public static string SbasNoneDescription {
            get {
                return ResourceManager.GetString("SbasNoneDescription", resourceCulture);
            }
        }
        
        public static string SBASNoRtkDescription {
            get {
                return ResourceManager.GetString("SBASNoRtkDescription", resourceCulture);
            }
        }
        
        public static string SBASNoRtkMode {
            get {
                return ResourceManager.GetString("SBASNoRtkMode", resourceCulture);
            }
        }
        
        public static string SbasRanging {
            get {
                return ResourceManager.GetString("SbasRanging", resourceCulture);
            }
        }
        
        public static string SBASRangingDescription {
            get {
                return ResourceManager.GetString("SBASRangingDescription", resourceCulture);
            }
        }
        
        public static string SBASSatelliteAckronym {
            get {
                return ResourceManager.GetString("SBASSatelliteAckronym", resourceCulture);
            }
        }
        
        public static string SBASServices {
            get {
                return ResourceManager.GetString("SBASServices", resourceCulture);
            }
        }
        
        public static string SBASServicesDescription {
            get {
                return ResourceManager.GetString("SBASServicesDescription", resourceCulture);
            }
        }
        
        public static string SBASUbloxDescription {
            get {
                return ResourceManager.GetString("SBASUbloxDescription", resourceCulture);
            }
        }
        
        public static string SdcmDescription {
            get {
                return ResourceManager.GetString("SdcmDescription", resourceCulture);
            }
        }
        
        public static string SendGGAToCaster {
            get {
                return ResourceManager.GetString("SendGGAToCaster", resourceCulture);
            }
        }
        
        public static string SensorDriverNmeaMessagesNote {
            get {
                return ResourceManager.GetString("SensorDriverNmeaMessagesNote", resourceCulture);
            }
        }
        
        public static string Serial {
            get {
                return ResourceManager.GetString("Serial", resourceCulture);
            }
        }
        
        public static string SerialPortClosedError {
            get {
                return ResourceManager.GetString("SerialPortClosedError", resourceCulture);
            }
        }
        
        public static string ShortCentimeterCubed {
            get {
                return ResourceManager.GetString("ShortCentimeterCubed", resourceCulture);
            }
        }
        
        public static string ShortCentiMeters {
            get {
                return ResourceManager.GetString("ShortCentiMeters", resourceCulture);
            }
        }
        
        public static string ShortCount {
            get {
                return ResourceManager.GetString("ShortCount", resourceCulture);
            }
        }
        
        public static string ShortDegrees {
            get {
                return ResourceManager.GetString("ShortDegrees", resourceCulture);
            }
        }
        
        public static string ShortDegreesCelsius {
            get {
                return ResourceManager.GetString("ShortDegreesCelsius", resourceCulture);
            }
        }
        
        public static string ShortDegreesFahrenheit {
            get {
                return ResourceManager.GetString("ShortDegreesFahrenheit", resourceCulture);
            }
        }
        
        public static string ShortFeet {
            get {
                return ResourceManager.GetString("ShortFeet", resourceCulture);
            }
        }
        
        public static string ShortFeetPerSecond {
            get {
                return ResourceManager.GetString("ShortFeetPerSecond", resourceCulture);
            }
        }
        
        public static string ShortGrams {
            get {
                return ResourceManager.GetString("ShortGrams", resourceCulture);
            }
        }
        
        public static string ShortInchCubed {
            get {
                return ResourceManager.GetString("ShortInchCubed", resourceCulture);
            }
        }
        
        public static string ShortInches {
            get {
                return ResourceManager.GetString("ShortInches", resourceCulture);
            }
        }
        
        public static string ShortKiloGrams {
            get {
                return ResourceManager.GetString("ShortKiloGrams", resourceCulture);
            }
        }
        
        public static string ShortKiloMeters {
            get {
                return ResourceManager.GetString("ShortKiloMeters", resourceCulture);
            }
        }
        
        public static string ShortKilometersPerHour {
            get {
                return ResourceManager.GetString("ShortKilometersPerHour", resourceCulture);
            }
        }
        
        public static string ShortMeter {
            get {
                return ResourceManager.GetString("ShortMeter", resourceCulture);
            }
        }
        
        public static string ShortMetersPerSecond {
            get {
                return ResourceManager.GetString("ShortMetersPerSecond", resourceCulture);
            }
        }
        
        public static string ShortMicroSeconds {
            get {
                return ResourceManager.GetString("ShortMicroSeconds", resourceCulture);
            }
        }
        
        public static string ShortMiles {
            get {
                return ResourceManager.GetString("ShortMiles", resourceCulture);
            }
        }
        
        public static string ShortMilesPerHour {
            get {
                return ResourceManager.GetString("ShortMilesPerHour", resourceCulture);
            }
        }
        
        public static string ShortMilliSeconds {
            get {
                return ResourceManager.GetString("ShortMilliSeconds", resourceCulture);
            }
        }
        
        public static string ShortNauticalMiles {
            get {
                return ResourceManager.GetString("ShortNauticalMiles", resourceCulture);
            }
        }
        
        public static string ShortPercent {
            get {
                return ResourceManager.GetString("ShortPercent", resourceCulture);
            }
        }
        
        public static string ShortPounds {
            get {
                return ResourceManager.GetString("ShortPounds", resourceCulture);
            }
        }
        
        public static string ShortYards {
            get {
                return ResourceManager.GetString("ShortYards", resourceCulture);
            }
        }
        
        public static string SoftReset {
            get {
                return ResourceManager.GetString("SoftReset", resourceCulture);
            }
        }
        
        public static string SpanDescription {
            get {
                return ResourceManager.GetString("SpanDescription", resourceCulture);
            }
        }
        
        public static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }
        
        public static string Starting_ {
            get {
                return ResourceManager.GetString("Starting_", resourceCulture);
            }
        }
        
        public static string StartNTRIP {
            get {
                return ResourceManager.GetString("StartNTRIP", resourceCulture);
            }
        }
        
        public static string StaticHold {
            get {
                return ResourceManager.GetString("StaticHold", resourceCulture);
            }
        }
        
        public static string StaticHoldDescription {
            get {
                return ResourceManager.GetString("StaticHoldDescription", resourceCulture);
            }
        }
        
        public static string StaticHoldDistance {
            get {
                return ResourceManager.GetString("StaticHoldDistance", resourceCulture);
            }
        }
        
        public static string StaticHoldDistanceDescription {
            get {
                return ResourceManager.GetString("StaticHoldDistanceDescription", resourceCulture);
            }
        }
        
        public static string StaticHoldThreshold {
            get {
                return ResourceManager.GetString("StaticHoldThreshold", resourceCulture);
            }
        }
        
        public static string StaticHoldThresholdDescription {
            get {
                return ResourceManager.GetString("StaticHoldThresholdDescription", resourceCulture);
            }
        }
        
        public static string Stationary {
            get {
                return ResourceManager.GetString("Stationary", resourceCulture);
            }
        }
        
        public static string StationaryDescription {
            get {
                return ResourceManager.GetString("StationaryDescription", resourceCulture);
            }
        }
        
        public static string StopNTRIP {
            get {
                return ResourceManager.GetString("StopNTRIP", resourceCulture);
            }
        }
        
        public static string SureTrack {
            get {
                return ResourceManager.GetString("SureTrack", resourceCulture);
            }
        }
        
        public static string SureTrackDescription {
            get {
                return ResourceManager.GetString("SureTrackDescription", resourceCulture);
            }
        }
        
        public static string TheMinimumDistanceCannotBeNegative {
            get {
                return ResourceManager.GetString("TheMinimumDistanceCannotBeNegative", resourceCulture);
            }
        }
        
        public static string ThePdopThresholdCannotBeNegative {
            get {
                return ResourceManager.GetString("ThePdopThresholdCannotBeNegative", resourceCulture);
            }
        }
        
        public static string TunnelMode {
            get {
                return ResourceManager.GetString("TunnelMode", resourceCulture);
            }
        }
        
        public static string TunnelModeDescription {
            get {
                return ResourceManager.GetString("TunnelModeDescription", resourceCulture);
            }
        }
        
        public static string TXTNmeaDescription {
            get {
                return ResourceManager.GetString("TXTNmeaDescription", resourceCulture);
            }
        }
        
        public static string Unit {
            get {
                return ResourceManager.GetString("Unit", resourceCulture);
            }
        }
        
        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        
        public static string UpdateConfigurationWarning {
            get {
                return ResourceManager.GetString("UpdateConfigurationWarning", resourceCulture);
            }
        }
        
        public static string UpdateRate {
            get {
                return ResourceManager.GetString("UpdateRate", resourceCulture);
            }
        }
        
        public static string UpdateRateChanged {
            get {
                return ResourceManager.GetString("UpdateRateChanged", resourceCulture);
            }
        }
        
        public static string UpdateRateDescription {
            get {
                return ResourceManager.GetString("UpdateRateDescription", resourceCulture);
            }
        }
        
        public static string USB {
            get {
                return ResourceManager.GetString("USB", resourceCulture);
            }
        }
        
        public static string UsernameCap {
            get {
                return ResourceManager.GetString("UsernameCap", resourceCulture);
            }
        }
        
        public static string VTGNmeaDescription {
            get {
                return ResourceManager.GetString("VTGNmeaDescription", resourceCulture);
            }
        }
        
        public static string WAASDescription {
            get {
                return ResourceManager.GetString("WAASDescription", resourceCulture);
            }
        }
        
        public static string Yards {
            get {
                return ResourceManager.GetString("Yards", resourceCulture);
            }
        }
        
        public static string ZDANmeaDescription {
            get {
                return ResourceManager.GetString("ZDANmeaDescription", resourceCulture);
            }
        }
    }
}
