/*
 * Holds the app's user preferences in one InternalSettings object. That object is stored as a
 * single JSON string under SettingsKey in Xamarin.Essentials Preferences, next to read-only
 * environment values loaded once at construction and fixed platform values. The constructor loads
 * the environment values and then calls Reload, which deserializes the stored JSON or falls back
 * to Reset defaults. Property setters change only the in-memory object, and nothing is written
 * until Save serializes the whole object and raises SettingsChanged. Several getters derive their
 * values, filling in defaults for null or unparseable data or falling back to older settings.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Xamarin.Essentials;
using DorneBex.Core.Units;
using DorneBex.Gis.Units;
using Galsanex.Data.Export.Csv;
using Galsanex.Storage;
using DorneBex.WebApi.Shared.Models.Enums;

namespace Galsanex
{
    public class AppSettings : IAppSettings
    {
        /// <summary>
        /// The preference key we're using for our settings objects
        /// </summary>
        public const string SettingsKey = "app_settings";

        private readonly Logger _logger;
        private readonly ILocations _locations;
        /// <summary>
        /// Reload or Reset assigns this before the constructor returns, so the property accessors
        /// dereference it without null checks.
        /// </summary>
        private InternalSettings _settings;
        private EnvironmentSpecificSettings _envSettings;

        public AppSettings(ILocations locations)
        {
            _locations = locations;
            // Read only here; Reload and Save never touch these values, so they stay fixed for the
            // life of the instance.
            _envSettings = EnvironmentSpecificSettings.LoadCompiledInSettingsIfAvailable(locations);
            // Created before Reload runs because Reload logs when deserialization fails or
            // defaults are used.
            _logger = LogManager.GetLogger("AppSettings");
            Reload();
        }

        #region Persisted Settings

        public string GeoidFilePath { get => _settings.GeoidFilePath; set => _settings.GeoidFilePath = value; }
        public string GeoLocator { get => _settings.GeoLocator; set => _settings.GeoLocator = value; }
        public double AntennaHeight { get => _settings.AntennaHeight; set => _settings.AntennaHeight = value; }
        public LocationAccuracy LocationAccuracy { get => _settings.LocationAccuracy; set => _settings.LocationAccuracy = value; }
        public LocationHUDText LocationHudText { get => _settings.LocationHudText; set => _settings.LocationHudText = value; }
        public bool DeleteAttachmentCacheAfterUpload { get => _settings.DeleteAttachmentCacheAfterUpload; set => _settings.DeleteAttachmentCacheAfterUpload = value; }
        public UnitSystem UnitSystem { get => _settings.UnitSystem; set => _settings.UnitSystem = value; }
        public ZoomButtonDisplayOptions ZoomButton { get => _settings.ZoomButton; set => _settings.ZoomButton = value; }
        public bool EnableTestMapLayers { get => _settings.EnableTestMapLayers; set => _settings.EnableTestMapLayers = value; }
        public bool ForceExternalLocationServices { get => _settings.ForceExternalLocationServices; set => _settings.ForceExternalLocationServices = value; }
        public RecordTypeSelectorDisplay RecordTypeSelectorDisplay { get => _settings.RecordTypeSelectorDisplay; set => _settings.RecordTypeSelectorDisplay = value; }
        public string NtripProfiles { get => _settings.NtripProfiles; set => _settings.NtripProfiles = value; }
        /// <summary>
        /// When nothing is stored, the default is written into _settings, so the next Save persists
        /// it; UnitPreference below returns its default without storing it.
        /// </summary>
        public CoordinateSystemSettings CoordinateSystemSettings { get => _settings.CoordinateSystemSettings ?? (_settings.CoordinateSystemSettings = CoordinateSystemSettings.GetDefault()); set => _settings.CoordinateSystemSettings = value; }
        public int? MapGeometryLimit { get => _settings.MapGeometryLimit; set => _settings.MapGeometryLimit = value; }
        public bool DisableAutoSync { get => _settings.DisableAutoSync; set => _settings.DisableAutoSync = value; }
        public UnitPreference UnitPreference { get => _settings.UnitPreference ?? UnitPreference.GetDefault(); set => _settings.UnitPreference = value; }
        /// <summary>
        /// An empty or unparseable stored value reads as Information.
        /// </summary>
        public Microsoft.Extensions.Logging.LogLevel? LogLevel
        {
            // This Enum.TryParse overload is case-sensitive, so a stored "Warning" reads as
            // Warning while "warning" or an empty value reads as Information.
            get => string.IsNullOrWhiteSpace(_settings.LogLevel) || !Enum.TryParse(_settings.LogLevel, out Microsoft.Extensions.Logging.LogLevel level) ? Microsoft.Extensions.Logging.LogLevel.Information : level;
            // Assigning null stores an empty string, which the getter then reads as Information.
            set => _settings.LogLevel = value.ToString();
        }
        public bool ShowExperimentalFeatures { get => _settings.ShowExperimentalFeatures; set => _settings.ShowExperimentalFeatures = value; }
        /// <summary>
        /// Setting null stores null, and the getter then returns the default configuration, as it
        /// does whenever Deserialize returns null.
        /// </summary>
        public CsvExportConfiguration CsvExportConfiguration { get => CsvExportConfiguration.Deserialize(_settings.CsvExportConfiguration) ?? CsvExportConfiguration.GetDefault(); set => _settings.CsvExportConfiguration = value?.Serialize(); }
        /// <summary>
        /// The stored int is cast without checking that it names a defined FileFormats member.
        /// </summary>
        public FileFormats? LastExportFormat { get => (FileFormats?)_settings.LastExportFormat; set => _settings.LastExportFormat = (int?)value; }
        /// <summary>
        /// Until options are saved they follow the older ZoomButton setting.
        /// </summary>
        public MapCustomizationOptions MapCustomizationOptions
        {
            // Example: ZoomButton Hide gives (false, false, false), ZoomInOutRotate gives (true,
            // true, false), and any other value gives (true, false, false).
            get => MapCustomizationOptions.Deserialize(_settings.MapCustomizationOptions)
                ?? new MapCustomizationOptions(ZoomButton != ZoomButtonDisplayOptions.Hide, ZoomButton == ZoomButtonDisplayOptions.ZoomInOutRotate, false);
            // Unlike the other serialized settings, this setter calls Serialize on the value
            // directly, so it needs a non-null value.
            set => _settings.MapCustomizationOptions = value.Serialize();
        }
        /// <summary>
        /// A null assignment is stored as the serialized defaults, while the getter returns
        /// whatever Deserialize yields with no fallback.
        /// </summary>
        public ShortcutPreferences Shortcuts { get => ShortcutPreferences.Deserialize(_settings.Shortcuts); set => _settings.Shortcuts = (value ?? ShortcutPreferences.GetDefault()).Serialize(); }
        public bool HomeScreenSortOrderIsDescending { get => _settings.HomeScreenSortOrderIsDescending; set => _settings.HomeScreenSortOrderIsDescending = value; }
        public SortOption HomeScreenSortOption { get => (SortOption)_settings.HomeScreenSortOption; set => _settings.HomeScreenSortOption = (int)value; }
        public bool KeepAppInForeground { get => _settings.KeepAppInForeground; set => _settings.KeepAppInForeground = value; }
        public CloudSyncBehavior SyncBehavior
        {
            // A stored 0 counts as unset, and the older DisableAutoSync flag then decides: true
            // gives Manual and false gives ActiveProject. Any nonzero stored value is cast
            // straight to CloudSyncBehavior.
            get => _settings.CloudSyncPreference != 0
                ? (CloudSyncBehavior)_settings.CloudSyncPreference
                : _settings.DisableAutoSync ? CloudSyncBehavior.Manual : CloudSyncBehavior.ActiveProject;
            set => _settings.CloudSyncPreference = (int)value;
        }

        #endregion

        #region Environment Specific Settings

        /// <summary>
        /// Environment values are read-only pass-throughs to the settings loaded in the
        /// constructor.
        /// </summary>
        public string GalsanexBackendUrl => _envSettings.GalsanexBackendUrl;
        public string AzureAdB2CApplicationClientId => _envSettings.AzureAdB2CApplicationClientId;
        public string AzureAdB2CAuthoritySignin => _envSettings.AzureAdB2CAuthoritySignin;
        public string[] AzureAdB2CScopes => _envSettings.AzureAdB2CScopes;
        public string AzureAdB2CRedirectUri => _envSettings.AzureAdB2CRedirectUri;
        public string AzureAdB2CUserFlow => _envSettings.AzureAdB2CUserFlow;
        public string LicensingApiUrl => _envSettings.LicensingApiUrl;
        public int DefaultRetryPolicyNumberOfTries => _envSettings.DefaultRetryPolicyNumberOfTries;
        public int DefaultRetryPolicyRetryMultipleInMilliseconds => _envSettings.DefaultRetryPolicyRetryMultipleInMilliseconds;
        public int TokenAutoRefreshWindowMaxInMinutes => _envSettings.TokenAutoRefreshWindowMaxInMinutes;
        public int DefaultExceptionsAllowedBeforeBreaking => _envSettings.DefaultExceptionsAllowedBeforeBreaking;
        public int DefaultDurationOfBreakInSecond => _envSettings.DefaultDurationOfBreakInSecond;
        public string SentryMobileDsn => _envSettings.SentryMobileDsn;
        public string SentryWindowsDsn => _envSettings.SentryWindowsDsn;
        public float SentryMobileSampleRate => _envSettings.SentryMobileSampleRate;
        public float SentryWindowsSampleRate => _envSettings.SentryWindowsSampleRate;
        public string ApplicationInsightsConnectionString => _envSettings.ApplicationInsightsConnectionString;
        public string RtkServiceApiUrl => _envSettings.RtkServiceApiUrl;
        public string AzureAdB2CIosAuthoritySignin => _envSettings.AzureAdB2CIosAuthoritySignin;
        public string AzureAdB2CIosUserFlow => _envSettings.AzureAdB2CIosUserFlow;
        /// <summary>
        /// EnvironmentFolderName compares this to "production" ignoring case, so "Production"
        /// yields an empty folder name while "staging" yields "staging".
        /// </summary>
        public string Environment => _envSettings.Environment;
        /// <summary>
        /// Environment name appended to the data folder, or empty for production.
        /// </summary>
        public string EnvironmentFolderName =>
            !string.IsNullOrWhiteSpace(Environment) && !string.Equals(Environment, "production", StringComparison.OrdinalIgnoreCase) ? Environment : string.Empty;

        #endregion

        #region Platform Specific

        /// <summary>
        /// Platform values are constants for this build and are neither stored nor loaded.
        /// </summary>
        public TargetProduct PrimaryProduct => TargetProduct.GalsanexAndroid;
        public TargetProduct[] SecondaryProducts => [TargetProduct.GalsanexWpf];
        public bool AllowTrialActivation => true;
        public bool SupportsPerpetualLicenses => false;
        public bool AutoSelectBestLicense => true;

        #endregion

        /// <summary>
        /// Reload the settings from persistent memory or defaults if they don't already exist
        /// </summary>
        public void Reload()
        {
            // A missing key returns the empty-string default, which skips deserialization and
            // leads to the defaults below.
            var jsonSettings = Preferences.Get(SettingsKey, string.Empty);
            try
            {
                // If deserialization throws, _settings keeps its previous value. On the first load
                // that is null, which leads to Reset; on a later Reload it is the current
                // in-memory settings.
                if (!string.IsNullOrEmpty(jsonSettings))
                    _settings = JsonConvert.DeserializeObject<InternalSettings>(jsonSettings);
            }
            catch (Exception exception)
            {
                // Logs the raw stored JSON so a malformed value can be inspected.
                _logger.Warn("serialized settings failed to deserialize: " + jsonSettings);
                _logger.Error(exception, "Failed to deserialize settings");
            }

            // Also reached when the stored JSON deserializes to null, such as the literal null.
            if (_settings == null)
            {
                _logger.Warn("Loading default settings");
                Reset();
            }
        }

        /// <summary>
        /// Revert to the default settings
        /// </summary>
        public void Reset()
        {
            // Only the in-memory object is replaced. The stored JSON stays until Save, so a Reload
            // before then brings the saved values back.
            _settings = new InternalSettings();
        }

        /// <summary>
        /// Save the settings to persistent memory
        /// </summary>
        /// <returns>Task.Completed when saving is done</returns>
        public Task Save()
        {
            // Preferences are written before the event is raised, so a handler that calls Reload
            // reads the values just saved.
            Preferences.Set(SettingsKey, JsonConvert.SerializeObject(_settings));
            return SettingsChanged.InvokeAsync(this, new AsyncEventArgs());
        }

        /// <summary>
        /// This event fires when <see cref="Save"/> is invoked
        /// </summary>
        public event EventHandler<AsyncEventArgs> SettingsChanged;
    }
}
