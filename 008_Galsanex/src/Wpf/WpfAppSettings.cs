/*
 * Adapts the application's persisted user settings and the compiled-in environment settings to the
 * IAppSettings and ILicensingSettings contracts. User-customizable values are read and written
 * straight through Properties.Settings.Default. Complex values are kept there as serialized
 * strings and enums as integers, and fallbacks supply defaults when a stored value is missing or
 * unusable. Environment values are read-only pass-throughs from EnvironmentSpecificSettings, which
 * is loaded once in the constructor. Each change to the underlying settings object is forwarded as
 * an asynchronous SettingsChanged event, and changes persist only when Save is called.
 */
using System;
using Microsoft;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core.Units;
using DorneBex.Gis.Units;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using Galsanex.Data.Export.Csv;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.Licensing.Model.Interfaces;

namespace Galsanex.Wpf
{
    class WpfAppSettings : IAppSettings, ILicensingSettings
    {
        /// <summary>
        /// Set by every constructor call, so it refers to the most recently created instance and is
        /// null until one has been constructed.
        /// </summary>
        public static WpfAppSettings Current { get; private set; }

        private readonly Properties.Settings _appSettings;
        private readonly EnvironmentSpecificSettings _envSettings;

        public WpfAppSettings(ILocations locations)
        {
            // Environment settings are loaded once here and never re-read, so Reload and Reset
            // below affect only the user settings.
            _envSettings = EnvironmentSpecificSettings.LoadCompiledInSettingsIfAvailable(locations, App.Logger);
            App.Logger.LogInformation("[ENV] licensing: {0} backend: {1}", _envSettings.LicensingApiUrl, _envSettings.GalsanexBackendUrl);

            _appSettings = Properties.Settings.Default;
            // Because of this subscription, a setter below that changes a stored value also leads
            // to a SettingsChanged raise.
            _appSettings.PropertyChanged += OnSettingChanged;
            Current = this;
        }

        #region user customizable

        public string NtripProfiles
        {
            get => _appSettings.NtripProfiles;
            set => _appSettings.NtripProfiles = value;
        }

        public double AntennaHeight
        {
            get => _appSettings.AntennaHeight;
            set => _appSettings.AntennaHeight = value;
        }

        public LogLevel? LogLevel
        {
            // Empty or unrecognized stored text reads back as Information, so the getter never
            // returns null despite the nullable type. For example, a stored "Verbose" is not a
            // LogLevel name and yields Information.
            get => string.IsNullOrWhiteSpace(_appSettings.LogLevel) || !Enum.TryParse(_appSettings.LogLevel, out LogLevel level) ? Microsoft.Extensions.Logging.LogLevel.Information : level;
            // A null value is written as blank text, which the getter then reads back as
            // Information.
            set => _appSettings.LogLevel = value.ToString();
        }

        public LocationAccuracy LocationAccuracy
        {
            get => LocationAccuracy.Deserialize(_appSettings.LocationAccuracyThreshold);
            set => _appSettings.LocationAccuracyThreshold = value?.Serialize();
        }

        public CoordinateSystemSettings CoordinateSystemSettings
        {
            // When nothing usable is stored, the fallback writes the default into the settings and
            // returns it. This read therefore stores a value and signals a change, though it does
            // not save.
            get => CoordinateSystemSettings.Deserialize(_appSettings.CoordinateSystemSettings)
                ?? GetDefaultCoordinateSystemSettings();
            set => _appSettings.CoordinateSystemSettings = value?.Serialize();
        }

        public CsvExportConfiguration CsvExportConfiguration
        {
            get => CsvExportConfiguration.Deserialize(_appSettings.CsvExportConfiguration) ?? CsvExportConfiguration.GetDefault();
            set => _appSettings.CsvExportConfiguration = value?.Serialize();
        }

        public FileFormats? LastExportFormat
        {
            // Any negative stored number, including the -1 the setter writes for null, means no
            // export format has been chosen.
            get => _appSettings.LastExportFormat >= 0 ? (FileFormats)_appSettings.LastExportFormat : null;
            set => _appSettings.LastExportFormat = value.HasValue ? (int)value.Value : -1;
        }

        public LocationHUDText LocationHudText
        {
            // Enum settings here are stored as their integer values, and the cast accepts any
            // stored number without checking that it names a defined member.
            get => (LocationHUDText)_appSettings.LocationHudTextId;
            set => _appSettings.LocationHudTextId = (int)value;
        }

        private CoordinateSystemSettings GetDefaultCoordinateSystemSettings()
        {
            // This goes through the property setter and then the getter, so the returned object is
            // the default as re-read from its serialized form, not the instance GetDefault
            // produced.
            CoordinateSystemSettings = CoordinateSystemSettings.GetDefault();
            return CoordinateSystemSettings;
        }

        public string GeoidFilePath
        {
            get => _appSettings.GeoidFilePath;
            set => _appSettings.GeoidFilePath = value;
        }

        public string GeoLocator
        {
            get => _appSettings.GeoLocator;
            set => _appSettings.GeoLocator = value;
        }

        public bool DeleteAttachmentCacheAfterUpload
        {
            get => _appSettings.DeleteAttachmentCacheOnUpload;
            set => _appSettings.DeleteAttachmentCacheOnUpload = value;
        }

        public UnitSystem UnitSystem
        {
            get => (UnitSystem)_appSettings.UnitSystem;
            set => _appSettings.UnitSystem = (int)value;
        }

        public UnitPreference UnitPreference
        {
            get => UnitPreference.Deserialize(_appSettings.UnitPreferences) ?? UnitPreference.GetDefault();
            set => _appSettings.UnitPreferences = value.Serialize();
        }

        public ZoomButtonDisplayOptions ZoomButton
        {
            get => (ZoomButtonDisplayOptions)_appSettings.ZoomButton;
            set => _appSettings.ZoomButton = (int)value;
        }

        public bool EnableTestMapLayers
        {
            get => _appSettings.EnableTestMapLayers;
            set => _appSettings.EnableTestMapLayers = value;
        }

        public bool HomeScreenSortOrderIsDescending
        {
            get => _appSettings.HomeScreenSortOrderIsDescending;
            set => _appSettings.HomeScreenSortOrderIsDescending = value;
        }

        public SortOption HomeScreenSortOption
        {
            get => (SortOption)_appSettings.HomeScreenSortOption;
            set => _appSettings.HomeScreenSortOption = (int)value;
        }

        /// <summary>
        /// The next three properties live only in this instance's memory and are never written to
        /// the settings store, so they return to their defaults whenever a new instance is created.
        /// </summary>
        public bool ForceExternalLocationServices { get; set; }

        public bool KeepAppInForeground { get; set; }

        public RecordTypeSelectorDisplay RecordTypeSelectorDisplay { get; set; }

        #endregion user customizable

        #region environment specific

        public string GalsanexBackendUrl => _envSettings.GalsanexBackendUrl;

        public string AzureAdB2CApplicationClientId => _envSettings.AzureAdB2CApplicationClientId;

        public string AzureAdB2CAuthoritySignin => _envSettings.AzureAdB2CAuthoritySignin;

        public string[] AzureAdB2CScopes => _envSettings.AzureAdB2CScopes;

        public string AzureAdB2CRedirectUri => _envSettings.AzureAdB2CRedirectUri;

        public string LicensingApiUrl => _envSettings.LicensingApiUrl;

        public string AzureAdB2CUserFlow => _envSettings.AzureAdB2CUserFlow;

        public int DefaultRetryPolicyNumberOfTries => _envSettings.DefaultRetryPolicyNumberOfTries;

        public int DefaultRetryPolicyRetryMultipleInMilliseconds => _envSettings.DefaultRetryPolicyRetryMultipleInMilliseconds;

        public int TokenAutoRefreshWindowMaxInMinutes => _envSettings.TokenAutoRefreshWindowMaxInMinutes;

        public int DefaultExceptionsAllowedBeforeBreaking => _envSettings.DefaultExceptionsAllowedBeforeBreaking;

        public int DefaultDurationOfBreakInSecond => _envSettings.DefaultDurationOfBreakInSecond;

        /// <summary>
        /// Licensing identifies this build as the WPF product and names the Android product as
        /// secondary.
        /// </summary>
        public TargetProduct PrimaryProduct => TargetProduct.GalsanexWpf;

        public TargetProduct[] SecondaryProducts => [TargetProduct.GalsanexAndroid];

        /// <summary>
        /// A non-zero CloudSyncPreference wins. Zero means no preference has been stored yet, so
        /// the older DisableAutoSync flag decides: true gives Manual, false gives ActiveProject.
        /// </summary>
        public CloudSyncBehavior SyncBehavior
        {
            get
            {
                if (_appSettings.CloudSyncPreference != 0)
                {
                    return (CloudSyncBehavior)_appSettings.CloudSyncPreference;
                }

                return _appSettings.DisableAutoSync
                    ? CloudSyncBehavior.Manual
                    : CloudSyncBehavior.ActiveProject;
            }
            // Once a non-zero value is stored, the getter stops consulting DisableAutoSync.
            set => _appSettings.CloudSyncPreference = (int)value;
        }
        public string SentryMobileDsn => _envSettings.SentryMobileDsn;

        public string SentryWindowsDsn => _envSettings.SentryWindowsDsn;

        public float SentryMobileSampleRate => _envSettings.SentryMobileSampleRate;

        public float SentryWindowsSampleRate => _envSettings.SentryWindowsSampleRate;

        public string ApplicationInsightsConnectionString => _envSettings.ApplicationInsightsConnectionString;

        public string RtkServiceApiUrl => _envSettings.RtkServiceApiUrl;
    
        /// <summary>
        /// No iOS sign-in values apply on this platform, so both are null.
        /// </summary>
        public string AzureAdB2CIosAuthoritySignin => null;

        public string AzureAdB2CIosUserFlow => null;

        public string Environment => _envSettings.Environment;

        /// <summary>
        /// Environment name to append to the data folder, or <see cref="string.Empty"/> for production.
        /// </summary>
        public string EnvironmentFolderName => ResolveEnvironmentFolderName(Environment);

        /// <summary>
        /// For example, "Staging" gives "Staging", while "Production" in any casing, null or
        /// whitespace all give an empty string.
        /// </summary>
        internal static string ResolveEnvironmentFolderName(string environment) =>
            !string.IsNullOrWhiteSpace(environment) && !string.Equals(environment, "production", StringComparison.OrdinalIgnoreCase)
                ? environment
                : string.Empty;

        #endregion environment specific

        #region hardware dependent

        public int? MapGeometryLimit
        {
            // A stored value of zero or less means no user-set limit, so the hardware default
            // applies. That default is 400 on a Mesa3, for example, or null on unlisted hardware.
            get => _appSettings.MapGeometryLimit > 0 ? _appSettings.MapGeometryLimit : GetDefaultMapGeometryLimit();
            // Clearing the limit stores -1, which the getter treats the same as zero.
            set => _appSettings.MapGeometryLimit = value ?? -1;
        }

        public bool DisableAutoSync
        {
            get => _appSettings.DisableAutoSync;
            set => _appSettings.DisableAutoSync = value;
        }

        public MapCustomizationOptions MapCustomizationOptions
        {
            // Unlike the coordinate system fallback, this derived value is not written back, so it
            // keeps following ZoomButton until options are stored explicitly.
            get => (MapCustomizationOptions.Deserialize(_appSettings.MapCustomizationOptions)
                ?? GetMapCustomizationOptionsFromZoomButtonDisplayOptions());
            set => _appSettings.MapCustomizationOptions = value.Serialize();
        }

        public ShortcutPreferences Shortcuts
        {
            get => ShortcutPreferences.Deserialize(_appSettings.Shortcuts);
            // A null value stores the default shortcuts rather than clearing them. The getter has
            // no fallback and returns whatever Deserialize gives for the stored text.
            set => _appSettings.Shortcuts = (value ?? ShortcutPreferences.GetDefault()).Serialize();
        }

        /// <summary>
        /// Hide hides the zoom buttons. ZoomInOutRotate shows them with the rotate button. Any other
        /// value shows them without it. The multi-select button is never shown.
        /// </summary>
        private MapCustomizationOptions GetMapCustomizationOptionsFromZoomButtonDisplayOptions()
        {
            return new MapCustomizationOptions(
                ZoomButton != ZoomButtonDisplayOptions.Hide,
                ZoomButton == ZoomButtonDisplayOptions.ZoomInOutRotate,
                false);
        }

        #endregion hardware dependent

        #region platform specific

        public TargetProduct TargetProduct => TargetProduct.GalsanexWpf;

        /// <summary>
        /// These licensing policies are fixed for this platform and cannot be changed through the
        /// settings store.
        /// </summary>
        public bool AllowTrialActivation => true;

        public bool SupportsPerpetualLicenses => false;

        public bool AutoSelectBestLicense => true;

        public bool ShowExperimentalFeatures
        {
            get => _appSettings.ShowExperimentalFeatures;
            set => _appSettings.ShowExperimentalFeatures = value;
        }

        #endregion platform specific

        #region platform agnostic

        private int? GetDefaultMapGeometryLimit()
        {
            // Any hardware type not listed yields null, which MapGeometryLimit then returns as is.
            return App.JuniperHardwareType switch
            {
                JuniperHardwareType.Mesa2 => 300,
                JuniperHardwareType.Mesa3 => 400,
                JuniperHardwareType.Mesa4 => 600,
                JuniperHardwareType.MesaPro => 1000,
                _ => null,
            };
        }

        #endregion platform agnostic

        public void Reload()
        {
            // Re-reads the stored user values, discarding in-memory changes that have not been
            // saved; environment settings are untouched.
            _appSettings.Reload();
        }

        public void Reset()
        {
            // Restores the user settings to their defaults; environment settings are untouched.
            _appSettings.Reset();
        }

        public Task Save()
        {
            // The underlying save is synchronous, so the returned task is already complete when
            // the caller receives it.
            _appSettings.Save();
            return Task.CompletedTask;
        }

        public event EventHandler<AsyncEventArgs> SettingsChanged;
        /// <summary>
        /// The method is async void because a PropertyChanged handler must return void. The
        /// settings object that raised the change therefore does not wait for SettingsChanged
        /// handlers beyond the first await.
        /// </summary>
        private async void OnSettingChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            await RaiseSettingsChanged();
        }

        protected virtual async Task RaiseSettingsChanged()
        {
            // Handlers receive this adapter as the sender, not the underlying settings object.
            await SettingsChanged.InvokeAsync(this, new AsyncEventArgs());
        }

    }
}
