/*
 * Extends the default map layer service for WPF: the constructor creates the vector tile and
 * GeoTIFF warp helpers itself, stores map API keys read from assembly attributes, selects a
 * default tile layer and subscribes to settings changes, which Dispose later removes. GeoTIFF
 * imports copy the input to a temporary file, then warp it to WGS84 or convert it to 8-bit, hand
 * the result to ImportOfflineLayer and delete the temporary files. Vector conversions run in a
 * task. If the task takes longer than 10 seconds, the user can move it to the background, where a
 * banner replaces the progress message.
 */
using System.IO;
using System.Reflection;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using GARRINIX.CoordinateSystems;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Services.GeoTiff;
using Galsanex.ViewModel.Map;
using Galsanex.Wpf.Properties;
using Galsanex.Wpf.Services.GDAL;
using Galsanex.Wpf.Services.VectorTileCreation;
using Point = System.Windows.Point;

namespace Galsanex.Wpf.Services;

public class WpfMapLayerService : DefaultMapLayerService
{
    private readonly IAppSettings _appSettings;
    private readonly IVectorTileCreationService _vectorTileCreationService;
    private readonly IGeoTiffWarpService _geoTiffWarpService;

    #region Constructors

    public WpfMapLayerService(IAppSettings appSettings, ILocations locations, ILoggerFactory loggerFactory,
        IProjectStorage projectStorage, ISpatialReferenceDirectory spatialReferenceDirectory,
        ISpatialReferenceServices spatialReferenceServices, IApplication application)
        : base(locations, loggerFactory, projectStorage, spatialReferenceDirectory, spatialReferenceServices,
            application)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        // Both helpers are built here rather than passed in, and each gets its own logger from the
        // same factory the base class receives.
        _vectorTileCreationService = new VectorTileCreationService(
            spatialReferenceServices,
            loggerFactory.CreateLogger<VectorTileCreationService>());
        _geoTiffWarpService = new GeoTiffWarpService(loggerFactory.CreateLogger<GeoTiffWarpService>(), spatialReferenceDirectory);

        // Keys are stored in static properties of MapTileLayerSource, so they apply to every tile
        // source, not only to this instance.
        LoadMapsApiKeys();

        // Set to Stadia Maps Satellite imagery by default
        SelectedTileLayer = MapTileLayerSource.StadiaSatellite;

        appSettings.SettingsChanged += WhenSettingsChange;
        // Remembers the test-layer flag so WhenSettingsChange can tell whether that particular
        // setting changed; changes to other settings cause no refresh.
        _allLayersEnabled = appSettings.EnableTestMapLayers;
    }

    #endregion

    #region API Keys

    private void LoadMapsApiKeys()
    {
        var assembly = GetType().Assembly;

        // Google Maps
        var googleMapsKey = assembly.GetCustomAttribute<GoogleMapsRasterTilesApiKeyAttribute>()?.Key;
        // The Google key is replaced only when the attribute gives a non-empty value, so an
        // earlier value survives. The Stadia key below is assigned unconditionally, even when it
        // is null.
        if (!string.IsNullOrEmpty(googleMapsKey))
        {
            MapTileLayerSource.GoogleMapsKey = googleMapsKey;
        }

        // Stadia Maps
        var stadiaMapsKey = assembly.GetCustomAttribute<StadiaMapsApiKeyAttribute>()?.Key;
        MapTileLayerSource.StadiaMapsKey = stadiaMapsKey;
    }

    #endregion

    #region Tiff Imports

    // WPF-specific override of the GeoTIFF import
    protected override async Task<OfflineLayer> ImportTiffAsync(string filepath, Stream stream, GeoImageMetaData? metadata, bool autoRename, bool overwrite)
    {
        var fileName = Path.GetFileName(filepath);
        
        // Step 1: Save the input stream to a temporary file first
        // This avoids locking the user's file and prevents failures if GDAL can't open their stream directly
        var tempInputPath = Path.Combine(Path.GetTempPath(), $"temp_input_{Guid.NewGuid()}_{fileName}");
        
        // Rewinds in case the caller already read from the stream; a stream that cannot seek
        // throws NotSupportedException here.
        stream.Position = 0;
        // The block closes the temporary file before GDAL opens it by path.
        await using (var tempStream = new FileStream(tempInputPath, FileMode.Create))
        {
            await stream.CopyToAsync(tempStream);
        }

        try
        {
            // Step 2: Handle warping and conversion
            string? processedPath = null;
            string? processedFrom = null;

            if (_geoTiffWarpService.RequiresWarp(metadata))
            {
                // For large datums, check misalignment threshold first
                if (metadata.SourceEpsgCode > 0 && metadata.SourceEpsgCode < 32767 && metadata.SourceEpsgCode != 4326)
                {
                    // Only EPSG codes from 1 to 32766, other than 4326, get the misalignment
                    // check. For example, 32633 is checked, while 0 (only WKT known) or a larger
                    // code goes straight to warping.
                    var skipWarp = await _geoTiffWarpService.ShouldSkipWarpAsync(metadata);
                    if (skipWarp)
                    {
                        // Skip warping, just convert bit depth
                        Logger.LogInformation(
                            "Skipping warp for EPSG:{SourceEpsg} - misalignment within acceptable threshold",
                            metadata.SourceEpsgCode);
                            
                        // A null result means no converted file was produced; processedFrom then
                        // stays null and nothing is imported.
                        processedPath = await _geoTiffWarpService.ConvertTo8BitAsync(tempInputPath,
                            (status, completed, total) => Logger.LogDebug("Convert progress: {Status}", status));
                        processedFrom = processedPath != null 
                            ? string.Format(StringResources.OfflineLayer_ConvertedAndImportedSuccessFormat, Path.GetFileNameWithoutExtension(fileName))
                            : null;
                    }
                    else
                    {
                        // Misalignment exceeds threshold, proceed with warp
                        Logger.LogInformation(
                            "GeoTIFF requires reprojection to WGS84 (epsg={Epsg}, hasWkt={HasWkt})",
                            metadata.SourceEpsgCode, !string.IsNullOrWhiteSpace(metadata.SourceWkt));
                            
                        processedPath = await _geoTiffWarpService.WarpToWgs84Async(tempInputPath, metadata,
                            (status, completed, total) => Logger.LogDebug("Warp progress: {Status}", status));
                        // The reprojection message is set whether or not warping returned a path;
                        // it is used only when a path exists.
                        processedFrom = string.Format(StringResources.OfflineLayer_ReprojectedAndImportedSuccessFormat, Path.GetFileNameWithoutExtension(fileName));
                    }
                }
                else
                {
                    // Not eligible for skipping, proceed with warp
                    Logger.LogInformation(
                        "GeoTIFF requires reprojection to WGS84 (epsg={Epsg}, hasWkt={HasWkt})",
                        metadata.SourceEpsgCode, !string.IsNullOrWhiteSpace(metadata.SourceWkt));
                        
                    processedPath = await _geoTiffWarpService.WarpToWgs84Async(tempInputPath, metadata,
                        (status, completed, total) => Logger.LogDebug("Warp progress: {Status}", status));
                    processedFrom = string.Format(StringResources.OfflineLayer_ReprojectedAndImportedSuccessFormat, Path.GetFileNameWithoutExtension(fileName));
                }
            }
            else
            {
                // No warp needed, still convert bit depth if needed
                processedPath = await _geoTiffWarpService.ConvertTo8BitAsync(tempInputPath,
                    (status, completed, total) => Logger.LogDebug("Convert progress: {Status}", status));
                processedFrom = processedPath != null 
                    ? string.Format(StringResources.OfflineLayer_ConvertedAndImportedSuccessFormat, Path.GetFileNameWithoutExtension(fileName))
                    : null;
            }

            // Step 3: Import the processed file
            if (processedPath != null)
            {
                // The layer keeps the user's original file path, not the temporary name.
                await using var processedStream = new FileStream(processedPath, FileMode.Open, FileAccess.Read);
                var layer = await ImportOfflineLayer(filepath, processedStream, autoRename, overwrite);
                // Disposed explicitly so the file is closed before File.Delete runs; the later
                // await-using dispose on an already-disposed stream has no further effect.
                await processedStream.DisposeAsync();
                File.Delete(processedPath);

                if (processedFrom != null)
                {
                    await ToastNotification.ShowSuccess(processedFrom);
                }

                return layer;
            }

            // Reached when neither the warp nor the conversion produced a file, so the caller
            // receives null.
            return null!;
        }
        finally
        {
            // Cleanup temp input file
            if (File.Exists(tempInputPath))
            {
                // Runs on success and when warping, conversion or import throws, so the copied
                // input never outlives the call.
                File.Delete(tempInputPath);
            }
        }
    }

    /// <summary>
    /// Analytics are tracked first, then conversion starts immediately. The 10-second race only
    /// decides whether to ask the user about waiting; it never cancels the conversion.
    /// </summary>
    public override async Task<OfflineLayer> ConvertVectorLayerToVectorTileThenImport(string fileName, bool autoRename, bool overwrite, ProgressMessage progressMessage)
    {
        AnalyticsWrapper.TrackEvent("Convert Vector Layer To Vector Tile");

        // Banner notification shown when conversion continues in background
        BannerNotification? backgroundNotification = null;

        // Shared state to get path even if we move to background
        string? convertedFilePath = null;

        // Shared between the conversion task and the background path. It reports to the progress
        // dialog while that is showing, and to the banner once the dialog is hidden.
        void UpdateProgress(string status, long? completed, long? total)
        {
            // Ratio needs both counts; for example 250 of 1000 gives 0.25, and a missing total
            // leaves only the status text updated.
            double? ratio = (completed.HasValue && total.HasValue) ? (double)completed.Value / total.Value : null;

            if (progressMessage.IsShowing)
            {
                progressMessage.UpdateStatus(status);
                if (ratio.HasValue)
                {
                    if (ratio >= 1.0)
                    {
                        progressMessage.UpdateProgress(Progress.Indeterminate);
                    }
                    progressMessage.UpdateProgress(Progress.FromRatio(ratio.Value));
                }
            }
            else if (backgroundNotification != null)
            {
                // Update banner with conversion progress
                var statusText = string.Format(StringResources.WpfMapLayer_ConvertingFormat, Path.GetFileName(fileName), status);
                // The banner gets only the formatted status; no progress value is passed.
                backgroundNotification.Update(statusText, null);
            }
        }

        // Start conversion in background task
        var conversionTask = Task.Run(async () =>
        {
            // Written by the task through the captured variable and read only after conversionTask
            // has been awaited.
            convertedFilePath = await _vectorTileCreationService.CreateVectorTileFromReferenceFile(fileName, UpdateProgress);
        });

        // Wait for either conversion to complete or 10 second timeout
        var delayTask = Task.Delay(10000);
        // WhenAny completes on whichever finishes first and leaves the other task running.
        var completedTask = await Task.WhenAny(conversionTask, delayTask);

        bool continueInBackground = false;

        if (completedTask == delayTask)
        {
            // User is waiting - show large file warning dialog
            var dialogResult = await BlockingUserNotification.ShowWarning(
                StringResources.FileConversion_LargeFile_Message,
                    StringResources.FileConversion_LargeFile_Title,
                NotificationAction.ForAction(() => continueInBackground = true,
                    StringResources.FileConversion_ContinueBackground),
                NotificationAction.NoOp(StringResources.FileConversion_Wait));

            // continueInBackground becomes true only if the user picked the background action in
            // the dialog.
            await dialogResult;

            // If conversion finished while the dialog was open, this branch is skipped and the
            // code falls through to import normally.
            if (continueInBackground && !conversionTask.IsCompleted)
            {
                // The outer await still waits for conversion and import to end; moving to the
                // background only swaps the progress dialog for a banner.
                return await Task.Run(async () =>
                {
                    // User chose to continue in background - hide dialog and show banner
                    await progressMessage.Hide();

                    // The Hide action only dismisses the banner; the conversion and the later
                    // import continue regardless.
                    backgroundNotification = new BannerNotification(
                        StringResources.FileConversion_Converting,
                        NotificationSeverity.Info,
                        NotificationAction.ForAction(() => backgroundNotification.Dismiss(),
                            StringResources.FileConversion_Hide),
                        null, NotificationPriority.High);

                    // Show the banner
                    await backgroundNotification.Show();

                    // Wait for conversion to complete in background
                    await conversionTask.ConfigureAwait(false);

                    // Dismiss the banner when done
                    backgroundNotification.Dismiss();

                    // Continue with import - return the result
                    return await ImportFileIfConverted(convertedFilePath, fileName, autoRename, overwrite);
                });
            }

            // User chose to wait - wait for conversion to complete
            await conversionTask.ConfigureAwait(false);
        }

        // Reached when conversion finished within 10 seconds, when the user chose to wait, or when
        // it completed during the dialog.
        return await ImportFileIfConverted(convertedFilePath, fileName, autoRename, overwrite);
    }

    /// <summary>
    /// A null path, meaning conversion produced nothing, returns null with no toast and nothing to
    /// delete.
    /// </summary>
    private async Task<OfflineLayer?> ImportFileIfConverted(string? convertedFilePath, string fileName, bool autoRename, bool overwrite)
    {
        if (convertedFilePath == null)
        {
            return null;
        }

        // The toast is reached only if the import does not throw; the finally block deletes the
        // converted file in every case.
        try
        {
            await using var updatedStream = new FileStream(convertedFilePath, FileMode.Open);
            // Unlike the GeoTIFF path, the layer is imported under the converted file's path
            // rather than the user's original file name.
            var updatedFileName = convertedFilePath;
            var layer = await ImportOfflineLayer(updatedFileName, updatedStream, autoRename, overwrite).ConfigureAwait(false);

            // Show success toast only on import success
            await ToastNotification.ShowSuccess(
                string.Format(StringResources.FileConversion_Success, Path.GetFileNameWithoutExtension(fileName)));

            return layer;
        }
        finally
        {
            // Cleanup
            File.Delete(convertedFilePath);
        }
    }

    public override byte[] GenerateSampleImageFromStyle(ReferenceLayerFeatureStyle style)
    {
        // Icon generation is delegated to the WPF map generator, which turns the style into image
        // bytes.
        return Map.VectorTileIconStyleGenerator.GenerateIconStyle(style);
    }

    #endregion

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing keeps the settings object from holding a reference to this service
            // after disposal.
            _appSettings.SettingsChanged -= WhenSettingsChange;
        }
        base.Dispose(disposing);
    }

    protected override IVectorTileHandler InnerCreateVectorTileHandler(OfflineLayer layer, MBTileData mbTileData)
    {
        // Handlers share the base class's reference layer manager and logger.
        return new Map.VectorTileHandler(ReferenceLayerManager, layer, mbTileData, Logger);
    }

    protected override IEnumerable<MapTileLayerSource> GetTileLayers()
    {
        // Returns the same default list regardless of the test-layer setting.
        return MapTileLayerSource.Defaults;
    }

    #region Live Value Updates

    private bool _allLayersEnabled;

    private void WhenSettingsChange(object? sender, EventArgs e)
    {
        var shouldHideTestLayersNow = _appSettings.EnableTestMapLayers;
        // Only a flip of EnableTestMapLayers triggers a refresh of the online layers.
        if (shouldHideTestLayersNow != _allLayersEnabled)
        {
            try
            {
                UpdateOnlineLayers(GetTileLayers());
            }
            finally
            {
                // The new value is stored even if the refresh throws, so the same change is not
                // retried on the next settings event.
                _allLayersEnabled = shouldHideTestLayersNow;
            }
        }
    }

    #endregion
}
