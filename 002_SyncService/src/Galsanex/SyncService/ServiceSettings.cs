using DorneBex.Core.Units;
using DorneBex.Gis.Units;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.SyncService;

/// <summary>
/// The settings the app's account, licensing and backend classes read in the service: the licensing
/// settings (with the URL from --licensing-url) and the backend of the project being synchronized.
/// The service has no settings of the user's own: those keep their defaults and live in memory only.
/// </summary>
public class ServiceSettings : LicenseSettings, IAppSettings
{
	public ServiceSettings()
	{
		LicensingApiUrl = CommandLineArgs.LicenseSettings.LicensingApiUrl;
	}

	/// <summary>
	/// The project's service URI; the account manager reaches no backend and leaves it null.
	/// </summary>
	public string GalsanexBackendUrl { get; init; }

	public double AntennaHeight { get; set; }
	public CoordinateSystemSettings CoordinateSystemSettings { get; set; }
	public LocationHUDText LocationHudText { get; set; }
	public bool DeleteAttachmentCacheAfterUpload { get; set; }
	public bool EnableTestMapLayers { get; set; }
	public bool ForceExternalLocationServices { get; set; }
	public RecordTypeSelectorDisplay RecordTypeSelectorDisplay { get; set; }
	public string GeoLocator { get; set; }
	public string GeoidFilePath { get; set; }
	public LocationAccuracy LocationAccuracy { get; set; }
	public UnitSystem UnitSystem { get; set; }
	public UnitPreference UnitPreference { get; set; }
	public LogLevel? LogLevel { get; set; }
	public bool ShowExperimentalFeatures { get; set; }
	public Data.Export.Csv.CsvExportConfiguration CsvExportConfiguration { get; set; }
	public FileFormats? LastExportFormat { get; set; }
	public MapCustomizationOptions MapCustomizationOptions { get; set; }
	public ShortcutPreferences Shortcuts { get; set; }
	public string NtripProfiles { get; set; }
	public bool HomeScreenSortOrderIsDescending { get; set; }
	public SortOption HomeScreenSortOption { get; set; }
	public bool KeepAppInForeground { get; set; }
	public int? MapGeometryLimit { get; set; }
	public CloudSyncBehavior SyncBehavior { get; set; }
	public string SentryMobileDsn { get; init; }
	public string SentryWindowsDsn { get; init; }
	public float SentryMobileSampleRate { get; init; }
	public float SentryWindowsSampleRate { get; init; }
	public string ApplicationInsightsConnectionString { get; init; }
	public string RtkServiceApiUrl { get; init; }
	public string AzureAdB2CIosAuthoritySignin { get; init; }
	public string AzureAdB2CIosUserFlow { get; init; }
	public string Environment { get; init; }
	public string EnvironmentFolderName { get; init; }

	public event EventHandler<AsyncEventArgs> SettingsChanged;

	/// <summary>
	/// Nothing is stored: the values above are the ones there are, so there is nothing to read again,
	/// to restore or to write.
	/// </summary>
	public void Reload() { }

	public void Reset() { }

	public Task Save() => Task.CompletedTask;
}
