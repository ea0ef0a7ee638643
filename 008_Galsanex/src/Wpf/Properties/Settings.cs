/*
 * Gives typed access to per-user settings kept by ApplicationSettingsBase, plus one read-only
 * application setting. Every property reads and writes the base indexer under its own name and
 * casts the stored object back to the property's type. A setting never written returns its
 * DefaultSettingValue string, converted to that type. Default hands out one shared instance, and
 * assigned values stay in memory until Save is called on it.
 */
namespace Galsanex.Wpf.Properties {
    
    
    /// <summary>
    ///   The desktop program's persisted settings (user.config), with their defaults. The
    ///   settings designer file is not in the sources: these are the settings the code reads.
    ///   Numbers stored for enums start at 0; LastExportFormat and MapGeometryLimit use -1 for
    ///   "none stored", CloudSyncPreference uses 0 for "no preference yet".
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Built once, when the class is first used. Synchronized wraps the instance so that access
        /// to its values from several threads is serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Every caller gets this same instance, so a value assigned anywhere is seen by all later
        /// reads in the process.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// The indexer key must equal the property name, because the base class registers each
        /// setting under its property's name. A mismatch throws SettingsPropertyNotFoundException
        /// on first access. Renaming both leaves values already saved under the old name unread.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NtripProfiles {
            get {
                return ((string)(this["NtripProfiles"]));
            }
            set {
                this["NtripProfiles"] = value;
            }
        }
        
        /// <summary>
        /// The default "0" is converted to the double 0.0. The getter's cast unboxes, so the stored
        /// object must be a double.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double AntennaHeight {
            get {
                return ((double)(this["AntennaHeight"]));
            }
            set {
                this["AntennaHeight"] = value;
            }
        }
        
        /// <summary>
        /// Kept as a string, so any parsing into a log level happens where the value is read.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LogLevel {
            get {
                return ((string)(this["LogLevel"]));
            }
            set {
                this["LogLevel"] = value;
            }
        }
        
        /// <summary>
        /// The threshold is text, not a number, so its reader parses it and also receives the empty
        /// default.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LocationAccuracyThreshold {
            get {
                return ((string)(this["LocationAccuracyThreshold"]));
            }
            set {
                this["LocationAccuracyThreshold"] = value;
            }
        }
        
        /// <summary>
        /// This setting holds a whole configuration as one string, as several others here do. Its
        /// format is set by the code that writes it, not here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CoordinateSystemSettings {
            get {
                return ((string)(this["CoordinateSystemSettings"]));
            }
            set {
                this["CoordinateSystemSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CsvExportConfiguration {
            get {
                return ((string)(this["CsvExportConfiguration"]));
            }
            set {
                this["CsvExportConfiguration"] = value;
            }
        }
        
        /// <summary>
        /// Read as a plain int, so a caller mapping it to a format has to check for the -1 default
        /// before converting.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int LastExportFormat {
            get {
                return ((int)(this["LastExportFormat"]));
            }
            set {
                this["LastExportFormat"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int LocationHudTextId {
            get {
                return ((int)(this["LocationHudTextId"]));
            }
            set {
                this["LocationHudTextId"] = value;
            }
        }
        
        /// <summary>
        /// Holds a path as text. The setter accepts any string without checking it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string GeoidFilePath {
            get {
                return ((string)(this["GeoidFilePath"]));
            }
            set {
                this["GeoidFilePath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string GeoLocator {
            get {
                return ((string)(this["GeoLocator"]));
            }
            set {
                this["GeoLocator"] = value;
            }
        }
        
        /// <summary>
        /// The string "false" becomes false, so a new user starts with this option off until true
        /// is assigned and saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("false")]
        public bool DeleteAttachmentCacheOnUpload {
            get {
                return ((bool)(this["DeleteAttachmentCacheOnUpload"]));
            }
            set {
                this["DeleteAttachmentCacheOnUpload"] = value;
            }
        }
        
        /// <summary>
        /// Stored as a plain int. If callers keep an enum here, inserting or reordering that enum's
        /// members changes what already-saved values mean.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int UnitSystem {
            get {
                return ((int)(this["UnitSystem"]));
            }
            set {
                this["UnitSystem"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UnitPreferences {
            get {
                return ((string)(this["UnitPreferences"]));
            }
            set {
                this["UnitPreferences"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int ZoomButton {
            get {
                return ((int)(this["ZoomButton"]));
            }
            set {
                this["ZoomButton"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("false")]
        public bool EnableTestMapLayers {
            get {
                return ((bool)(this["EnableTestMapLayers"]));
            }
            set {
                this["EnableTestMapLayers"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("false")]
        public bool HomeScreenSortOrderIsDescending {
            get {
                return ((bool)(this["HomeScreenSortOrderIsDescending"]));
            }
            set {
                this["HomeScreenSortOrderIsDescending"] = value;
            }
        }
        
        /// <summary>
        /// This and HomeScreenSortOrderIsDescending are separate keys, so saving one never changes
        /// the other.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int HomeScreenSortOption {
            get {
                return ((int)(this["HomeScreenSortOption"]));
            }
            set {
                this["HomeScreenSortOption"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int CloudSyncPreference {
            get {
                return ((int)(this["CloudSyncPreference"]));
            }
            set {
                this["CloudSyncPreference"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("false")]
        public bool DisableAutoSync {
            get {
                return ((bool)(this["DisableAutoSync"]));
            }
            set {
                this["DisableAutoSync"] = value;
            }
        }
        
        /// <summary>
        /// Shares the -1 default with LastExportFormat. The getter returns the value untouched, so
        /// any range check belongs to the caller.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int MapGeometryLimit {
            get {
                return ((int)(this["MapGeometryLimit"]));
            }
            set {
                this["MapGeometryLimit"] = value;
            }
        }
        
        /// <summary>
        /// Each key is stored separately in user.config, so replacing this string leaves the other
        /// settings untouched.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MapCustomizationOptions {
            get {
                return ((string)(this["MapCustomizationOptions"]));
            }
            set {
                this["MapCustomizationOptions"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Shortcuts {
            get {
                return ((string)(this["Shortcuts"]));
            }
            set {
                this["Shortcuts"] = value;
            }
        }
        
        /// <summary>
        /// User-scoped like every setter-bearing property here, so each user account keeps its own
        /// choice once it is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("false")]
        public bool ShowExperimentalFeatures {
            get {
                return ((bool)(this["ShowExperimentalFeatures"]));
            }
            set {
                this["ShowExperimentalFeatures"] = value;
            }
        }
        
        /// <summary>
        /// This path setting, like LocalUserDataPath and ProjectDatabasesPath below, is stored as
        /// given. Nothing here checks that the folder exists.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ErrorLogsRoot {
            get {
                return ((string)(this["ErrorLogsRoot"]));
            }
            set {
                this["ErrorLogsRoot"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LocalUserDataPath {
            get {
                return ((string)(this["LocalUserDataPath"]));
            }
            set {
                this["LocalUserDataPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ProjectDatabasesPath {
            get {
                return ((string)(this["ProjectDatabasesPath"]));
            }
            set {
                this["ProjectDatabasesPath"] = value;
            }
        }
        
        /// <summary>
        /// Application-scoped, so it has no setter and is read from the application's config file,
        /// falling back to this default when absent. ApplicationSettingsBase does not write
        /// application-scoped values on Save.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/update.xml")]
        public string AutoUpdaterEndpoint {
            get {
                return ((string)(this["AutoUpdaterEndpoint"]));
            }
        }
    }
}
