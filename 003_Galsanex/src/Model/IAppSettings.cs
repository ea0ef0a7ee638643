/*
 * App-wide settings. Most members are read-write properties covering location, units, map, export,
 * shortcuts, sync and home-screen choices, while a block of get-only strings and rates holds fixed
 * service values. Because the interface extends ILicensingSettings, one instance also serves
 * licensing code. Reload, Reset and Save act on the whole set, and SettingsChanged passes
 * AsyncEventArgs to its listeners.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Model;
using GARRINIX.CoordinateSystems;
using DorneBex.Gis.Units;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Data;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Map; using Galsanex;
using DorneBex.Core.Units;
using Galsanex.Map;

namespace Galsanex.Model;

public interface IAppSettings : ILicensingSettings
{
    double AntennaHeight { get; set; }
    CoordinateSystemSettings CoordinateSystemSettings { get; set; }
    LocationHUDText LocationHudText { get; set; }
    bool DeleteAttachmentCacheAfterUpload { get; set; }
    bool EnableTestMapLayers { get; set; }
    bool ForceExternalLocationServices { get; set; }
    RecordTypeSelectorDisplay RecordTypeSelectorDisplay { get; set; }
    string GeoLocator { get; set; }

    string GeoidFilePath { get; set; }
    LocationAccuracy LocationAccuracy { get; set; }
    UnitSystem UnitSystem { get; set; }
    UnitPreference UnitPreference { get; set; }
    /// <summary>
    /// Nullable, so readers must handle the case where no level is set.
    /// </summary>
    LogLevel? LogLevel { get; set; }
    bool ShowExperimentalFeatures { get; set; }
    Data.Export.Csv.CsvExportConfiguration CsvExportConfiguration { get; set; }
    FileFormats? LastExportFormat { get; set; }
    MapCustomizationOptions MapCustomizationOptions { get; set; }
    ShortcutPreferences Shortcuts { get; set; }
    string NtripProfiles { get; set; }
    bool HomeScreenSortOrderIsDescending { get; set; }
    SortOption HomeScreenSortOption { get; set; }
    bool KeepAppInForeground { get; set; }
    /// <summary>
    /// Read-only members such as GalsanexBackendUrl, the Sentry settings and Environment are fixed by
    /// configuration and cannot be set by the user.
    /// </summary>
    string GalsanexBackendUrl { get; }
    /// <summary>
    /// Nullable int, so a missing limit stays distinct from zero.
    /// </summary>
    int? MapGeometryLimit { get; set; }
    CloudSyncBehavior SyncBehavior { get; set; }
    string SentryMobileDsn { get; }
    string SentryWindowsDsn { get; }
    float SentryMobileSampleRate { get; }
    float SentryWindowsSampleRate { get; }
    string ApplicationInsightsConnectionString { get; }
    string RtkServiceApiUrl { get; }
    string AzureAdB2CIosAuthoritySignin { get; }
    string AzureAdB2CIosUserFlow { get; }
    string Environment { get; }
    string EnvironmentFolderName { get; }

    void Reload();
    void Reset();
    /// <summary>
    /// Save is the only one of these three that is awaited; Reload and Reset return void.
    /// </summary>
    Task Save();

    event EventHandler<AsyncEventArgs> SettingsChanged;
}
