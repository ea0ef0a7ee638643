/*
 * Wraps an existing app settings object so that reports can take their coordinate system from a
 * chosen export template, while every other setting reads and writes straight through to the
 * wrapped object. The constructor rejects a null wrapped object and subscribes to its change
 * event. Dispose removes that subscription. ChangeTemplate picks the template that
 * CoordinateSystemSettings reads from and writes to. Save notifies this object's own listeners
 * before asking the wrapped settings to save. The licensing settings interface is served the same
 * way, by forwarding.
 */
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Galsanex.ViewModel
{
    [DorneBex.Core.Decorator(typeof(Model.IAppSettings))]
    internal sealed class ReportAppSettings : Model.IAppSettings, DorneBex.Licensing.Model.Interfaces.ILicensingSettings, IDisposable
    {
        /// <summary>
        /// The export template whose coordinate system overrides the wrapped one; null means no
        /// override. It is assigned only through ChangeTemplate.
        /// </summary>
        private Data.Export.ReportTemplate _template;
        /// <summary>
        /// The wrapped settings that receive every call except the coordinate system; it is
        /// assigned once in the constructor and is never null afterwards.
        /// </summary>
        private Model.IAppSettings _decoratee;

        /// <summary>
        /// Raised in two ways: it is relayed with this object as sender when the wrapped settings
        /// raise their own event, and it is raised directly by Save.
        /// </summary>
        public event EventHandler<AsyncEventArgs> SettingsChanged;

        /// <summary>
        /// We override the coordinate system to use the template, this allows different templates to have
        /// different values.
        /// </summary>
        public Model.CoordinateSystemSettings CoordinateSystemSettings
        {
            // Falls back to the wrapped value when there is no template or the template's
            // coordinate system is null. Example: if the template holds coordinate system X, the
            // getter returns X; after ChangeTemplate(null) it returns the wrapped settings' value
            // again.
            get => _template?.CoordinateSystem ?? _decoratee.CoordinateSystemSettings;
            set
            {
                // Without a template the assigned value is dropped rather than passed to the
                // wrapped settings, so reading the property back still returns the wrapped value.
                if (_template != null)
                    _template.CoordinateSystem = value;
            }
        }

        public void Dispose()
        {
            // Removes the handler added in the constructor so the wrapped settings' event no
            // longer references this wrapper; the current template is left as it is.
            _decoratee.SettingsChanged -= OnSettingsChanged;
        }

        public void ChangeTemplate(Data.Export.ReportTemplate template)
        {
            // This affects only CoordinateSystemSettings, and no event is raised for the switch.
            // Passing null restores the wrapped settings' coordinate system.
            _template = template;
        }

        private void OnSettingsChanged(object sender, AsyncEventArgs e)
        {
            // Passes the same event args on, but with this wrapper as the sender, so listeners see
            // the object they subscribed to.
            SettingsChanged?.Invoke(this, e);
        }

        public async Task Save()
        {
            // This wrapper's listeners are awaited first, and the wrapped save starts only after
            // they finish. An exception from a listener ends Save before the wrapped settings are
            // saved.
            await SettingsChanged.InvokeAsync(this, new AsyncEventArgs());
            await _decoratee.Save();
        }

        private void OnDecoratorSet(Model.IAppSettings decoratee)
        {
            // This links the wrapped settings' event to this wrapper's event, and must stay paired
            // with the removal in Dispose.
            decoratee.SettingsChanged += OnSettingsChanged;
        }

        public ReportAppSettings(Model.IAppSettings decoratee)
        {
            _decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));
            // The subscription comes after the null check, so a null argument throws before any
            // handler is attached.
            OnDecoratorSet(_decoratee);
        }

        #region -- Settings implementation --
        /// <summary>
        /// Every member from here on reads and writes the wrapped settings directly, so changing
        /// the template has no effect on them.
        /// </summary>
        public double AntennaHeight
        {
            get => _decoratee.AntennaHeight;
            set => _decoratee.AntennaHeight = value;
        }

        public Configuration.LocationHUDText LocationHudText
        {
            get => _decoratee.LocationHudText;
            set => _decoratee.LocationHudText = value;
        }

        public bool DeleteAttachmentCacheAfterUpload
        {
            get => _decoratee.DeleteAttachmentCacheAfterUpload;
            set => _decoratee.DeleteAttachmentCacheAfterUpload = value;
        }

        public bool EnableTestMapLayers
        {
            get => _decoratee.EnableTestMapLayers;
            set => _decoratee.EnableTestMapLayers = value;
        }

        public bool ForceExternalLocationServices
        {
            get => _decoratee.ForceExternalLocationServices;
            set => _decoratee.ForceExternalLocationServices = value;
        }

        public RecordTypeSelectorDisplay RecordTypeSelectorDisplay
        {
            get => _decoratee.RecordTypeSelectorDisplay;
            set => _decoratee.RecordTypeSelectorDisplay = value;
        }

        public string GeoLocator
        {
            get => _decoratee.GeoLocator;
            set => _decoratee.GeoLocator = value;
        }

        public string GeoidFilePath
        {
            get => _decoratee.GeoidFilePath;
            set => _decoratee.GeoidFilePath = value;
        }

        public Model.LocationAccuracy LocationAccuracy
        {
            get => _decoratee.LocationAccuracy;
            set => _decoratee.LocationAccuracy = value;
        }

        public DorneBex.Core.Units.UnitSystem UnitSystem
        {
            get => _decoratee.UnitSystem;
            set => _decoratee.UnitSystem = value;
        }

        public DorneBex.Gis.Units.UnitPreference UnitPreference
        {
            get => _decoratee.UnitPreference;
            set => _decoratee.UnitPreference = value;
        }

        public Data.Export.Csv.CsvExportConfiguration CsvExportConfiguration
        {
            get => _decoratee.CsvExportConfiguration;
            set => _decoratee.CsvExportConfiguration = value;
        }

        public FileFormats? LastExportFormat
        {
            get => _decoratee.LastExportFormat;
            set => _decoratee.LastExportFormat = value;
        }

        public Model.MapCustomizationOptions MapCustomizationOptions
        {
            get => _decoratee.MapCustomizationOptions;
            set => _decoratee.MapCustomizationOptions = value;
        }

        public Model.ShortcutPreferences Shortcuts
        {
            get => _decoratee.Shortcuts;
            set => _decoratee.Shortcuts = value;
        }

        public string NtripProfiles
        {
            get => _decoratee.NtripProfiles;
            set => _decoratee.NtripProfiles = value;
        }

        public bool HomeScreenSortOrderIsDescending
        {
            get => _decoratee.HomeScreenSortOrderIsDescending;
            set => _decoratee.HomeScreenSortOrderIsDescending = value;
        }

        public Galsanex.Storage.SortOption HomeScreenSortOption
        {
            get => _decoratee.HomeScreenSortOption;
            set => _decoratee.HomeScreenSortOption = value;
        }

        public bool KeepAppInForeground
        {
            get => _decoratee.KeepAppInForeground;
            set => _decoratee.KeepAppInForeground = value;
        }

        /// <summary>
        /// Getter-only members expose the wrapped settings' configuration values and offer no way
        /// to change them through this wrapper.
        /// </summary>
        public string GalsanexBackendUrl => _decoratee.GalsanexBackendUrl;

        public int? MapGeometryLimit
        {
            get => _decoratee.MapGeometryLimit;
            set => _decoratee.MapGeometryLimit = value;
        }

        public Model.CloudSyncBehavior SyncBehavior
        {
            get => _decoratee.SyncBehavior;
            set => _decoratee.SyncBehavior = value;
        }

        public string SentryMobileDsn => _decoratee.SentryMobileDsn;

        public string SentryWindowsDsn => _decoratee.SentryWindowsDsn;

        public float SentryMobileSampleRate => _decoratee.SentryMobileSampleRate;

        public float SentryWindowsSampleRate => _decoratee.SentryWindowsSampleRate;

        public string ApplicationInsightsConnectionString => _decoratee.ApplicationInsightsConnectionString;

        public string RtkServiceApiUrl => _decoratee.RtkServiceApiUrl;

        public string AzureAdB2CIosAuthoritySignin => _decoratee.AzureAdB2CIosAuthoritySignin;

        public string AzureAdB2CIosUserFlow => _decoratee.AzureAdB2CIosUserFlow;

        public string Environment => _decoratee.Environment;

        public string EnvironmentFolderName => _decoratee.EnvironmentFolderName;

        /// <summary>
        /// Reload and Reset go straight to the wrapped settings and leave the current template in
        /// place, so a template's coordinate system still overrides whatever value they load or
        /// restore.
        /// </summary>
        public void Reload()
        {
            _decoratee.Reload();
        }

        public void Reset()
        {
            _decoratee.Reset();
        }

        public LogLevel? LogLevel
        {
            get => _decoratee.LogLevel;
            set => _decoratee.LogLevel = value;
        }

        public bool ShowExperimentalFeatures
        {
            get => _decoratee.ShowExperimentalFeatures;
            set => _decoratee.ShowExperimentalFeatures = value;
        }

        public string LicensingApiUrl => _decoratee.LicensingApiUrl;

        public string AzureAdB2CApplicationClientId => _decoratee.AzureAdB2CApplicationClientId;

        public string AzureAdB2CAuthoritySignin => _decoratee.AzureAdB2CAuthoritySignin;

        public string AzureAdB2CUserFlow => _decoratee.AzureAdB2CUserFlow;

        public string[] AzureAdB2CScopes => _decoratee.AzureAdB2CScopes;

        public string AzureAdB2CRedirectUri => _decoratee.AzureAdB2CRedirectUri;

        public int DefaultRetryPolicyNumberOfTries => _decoratee.DefaultRetryPolicyNumberOfTries;

        public int DefaultRetryPolicyRetryMultipleInMilliseconds => _decoratee.DefaultRetryPolicyRetryMultipleInMilliseconds;

        public int TokenAutoRefreshWindowMaxInMinutes => _decoratee.TokenAutoRefreshWindowMaxInMinutes;

        public int DefaultExceptionsAllowedBeforeBreaking => _decoratee.DefaultExceptionsAllowedBeforeBreaking;

        public int DefaultDurationOfBreakInSecond => _decoratee.DefaultDurationOfBreakInSecond;

        /// <summary>
        /// These members fulfil the licensing settings interface by reading from the wrapped
        /// object, whose app settings type exposes the same values.
        /// </summary>
        public TargetProduct PrimaryProduct => _decoratee.PrimaryProduct;

        public TargetProduct[] SecondaryProducts => _decoratee.SecondaryProducts;

        public bool AllowTrialActivation => _decoratee.AllowTrialActivation;

        public bool SupportsPerpetualLicenses => _decoratee.SupportsPerpetualLicenses;

        public bool AutoSelectBestLicense => _decoratee.AutoSelectBestLicense;
        #endregion
    }
}
