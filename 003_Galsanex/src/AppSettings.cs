using Newtonsoft.Json;
using NLog;
using System;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Xamarin.Essentials;

namespace Galsanex
{
    /// <summary>
    /// Holds the user settings that are persisted as one JSON string, plus environment settings
    /// that are read-only and never saved.
    /// </summary>
    public class AppSettings : IAppSettings
    {
        /// <summary>
        /// The preference key we're using for our settings objects
        /// </summary>
        public const string SettingsKey = "app_settings";

        private readonly Logger _logger;
        private readonly ILocations _locations;
        private InternalSettings _settings;
        private EnvironmentSpecificSettings _envSettings;

        public AppSettings(ILocations locations)
        {
            _locations = locations;
            _envSettings = EnvironmentSpecificSettings.LoadCompiledInSettingsIfAvailable(locations);
            // The logger must exist before Reload runs, because Reload logs when stored JSON is
            // bad or missing.
            _logger = LogManager.GetLogger("AppSettings");
            // After this call _settings is never null, because Reload falls back to Reset.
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
        /// Lazily creates the object so JSON saved without this member still never yields null
        /// here.
        /// </summary>
        public CoordinateSystemSettings CoordinateSystemSettings { get => _settings.CoordinateSystemSettings ?? (_settings.CoordinateSystemSettings = new CoordinateSystemSettings()); set => _settings.CoordinateSystemSettings = value; }
        public int? MapGeometryLimit { get => _settings.MapGeometryLimit; set => _settings.MapGeometryLimit = value; }
        public bool DisableAutoSync { get => _settings.DisableAutoSync; set => _settings.DisableAutoSync = value; }

        #endregion

        #region Environment Specific Settings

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

        #endregion

        /// <summary>
        /// Reload the settings from persistent memory or defaults if they don't already exist
        /// </summary>
        public void Reload()
        {
            // An empty string here means nothing has been saved under SettingsKey yet.
            var jsonSettings = Preferences.Get(SettingsKey, string.Empty);
            try
            {
                // When nothing is stored, or the stored JSON fails to parse, _settings keeps
                // whatever it already held; only a null value leads to defaults.
                if (!string.IsNullOrEmpty(jsonSettings))
                    _settings = JsonConvert.DeserializeObject<InternalSettings>(jsonSettings);
            }
            catch (Exception exception)
            {
                // The raw JSON is logged so a bad stored value can be inspected.
                _logger.Warn("serialized settings failed to deserialize: " + jsonSettings);
                _logger.Error(exception, "Failed to deserialize settings");
            }

            // Also covers JSON that parses to null, such as the literal "null".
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
            // Only replaces the values in memory; nothing is persisted until Save is called.
            _settings = new InternalSettings();
        }

        /// <summary>
        /// Save the settings to persistent memory
        /// </summary>
        /// <returns>Task.Completed when saving is done</returns>
        public Task Save()
        {
            // Written before the event is raised, so a handler that calls Reload sees the new
            // values.
            Preferences.Set(SettingsKey, JsonConvert.SerializeObject(_settings));
            return SettingsChanged.InvokeAsync(this, new AsyncEventArgs());
        }

        /// <summary>
        /// This event fires when <see cref="Save"/> is invoked
        /// </summary>
        public event EventHandler<AsyncEventArgs> SettingsChanged;
    }
}
