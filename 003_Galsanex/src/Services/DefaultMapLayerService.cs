using System.Collections.Immutable;
using AsyncAwaitBestPractices;
using DynamicData;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services.GeoTiff;
using Galsanex.ViewModel.Map; using Galsanex;
using GARRINIX;
using ApplicationPlatform = Mvvm.Core.ApplicationPlatform;
using NotSupportedException = System.NotSupportedException;

namespace Galsanex.Services;

/// <summary>
/// Default map layer service. Handles loading and importing online and offline map layers (src/files) and caching them.
/// Also provides a way to register new offline layers.
/// </summary>
public abstract class DefaultMapLayerService : IMapLayerService, IDisposable
{
    protected enum ReprojectionChoice
    {
        Reproject,
        ImportAsIs,
        Cancel
    }
    private readonly WeakEventManager _eventManager = new();
    private readonly Lazy<IObservableCache<OfflineLayer, string>> _lazyOfflineLayers;
    private readonly Lazy<IObservableCache<MapTileLayerSource, string>> _lazyOnlineLayers;
    private readonly ILocations _locations;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ISpatialReferenceDirectory _spatialReferenceDirectory;
    private readonly IApplication _application;
    private readonly ISoftwareGeoTiffReprojectionService _reprojectionService;
    private readonly ISpatialReferenceServices _spatialReferenceServices;
    /// <summary>
    /// Offline layers are keyed by Name, so two files with the same name replace each other in the
    /// cache.
    /// </summary>
    private readonly SourceCache<OfflineLayer, string> _offlineLayersSource = new(l => l.Name);
    /// <summary>
    /// Online layers are keyed by DisplayName.
    /// </summary>
    private readonly SourceCache<MapTileLayerSource, string> _onlineLayersSource = new(l => l.DisplayName);
    /// <summary>
    /// Lookups go through OfflineLayerEqualityComparer, so a different OfflineLayer instance that
    /// compares equal finds the same handler.
    /// </summary>
    private readonly Dictionary<OfflineLayer, IVectorTileHandler> _vectorTileHandlers = new(new OfflineLayerEqualityComparer());
    private readonly object _vectorTileHandlersLock = new();
    private readonly string[] _supportedTileImageFormats = ["jpg", "jpeg", "png", "pbf"];
    private FileSystemWatcher _offlineLayersWatcher;
    private MapTileLayerSource _selectedTileLayer;
    private readonly object _fileWatcherLock = new();
    private bool _offlineLayersWatcherWasEnabled;
    private const int GeoTiffProcessingTimeoutMinutes = 10;

    protected abstract IVectorTileHandler InnerCreateVectorTileHandler(OfflineLayer layer, MBTileData mBTileData);

    public abstract byte[] GenerateSampleImageFromStyle(ReferenceLayerFeatureStyle style);

    /// <summary>
    /// Localized message shown when a GeoTIFF conversion is cancelled or times out.
    /// </summary>
    private string GeoTiffTimeoutMessage =>
        _application?.Platform is ApplicationPlatform.Android or ApplicationPlatform.iOS
            ? StringResources.MapLayer_ImageTooLargeConvertMobile
            : StringResources.MapLayer_ImageTooLargeConvertDesktop;

    /// <summary>
    /// Localized message shown when a GeoTIFF conversion fails for an unrecognized reason.
    /// </summary>
    private string GeoTiffFailedMessage =>
        _application?.Platform is ApplicationPlatform.Android or ApplicationPlatform.iOS
            ? StringResources.MapLayer_ConvertFailedMobile
            : StringResources.MapLayer_ConvertFailedDesktop;

    protected ILogger Logger { get; }

    private IProjectStorage ProjectStorage { get; }

    /// <summary>
    /// The manager is resolved from the container on every access, so it follows whatever project
    /// storage currently holds.
    /// </summary>
    protected IReferenceLayerManager ReferenceLayerManager => ProjectStorage.App.Ioc.Get<IReferenceLayerManager>();

    protected DefaultMapLayerService(ILocations locations,
        ILoggerFactory loggerFactory,
        IProjectStorage projectStorage,
        ISpatialReferenceDirectory spatialReferenceDirectory,
        ISpatialReferenceServices spatialReferenceServices,
        IApplication application = null,
        bool shouldWatchForFileChanges = true,
        ISoftwareGeoTiffReprojectionService reprojectionService = null)
    {
        _locations = locations ?? throw new ArgumentNullException(nameof(locations));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        ProjectStorage = projectStorage ?? throw new ArgumentNullException(nameof(projectStorage));
        _spatialReferenceServices = spatialReferenceServices ?? throw new ArgumentNullException(nameof(spatialReferenceServices));
        Logger = loggerFactory.CreateLogger<DefaultMapLayerService>();
        _spatialReferenceDirectory = spatialReferenceDirectory;
        _application = application;

        // Release the vector tile handlers whenever a project closes.
        ProjectStorage.Closed += OnProjectStorageClosed;

        // On Android and iOS the software reprojection service is required. Desktop may pass null,
        // in which case GeoTIFFs import without reprojection.
        if (application?.Platform is ApplicationPlatform.Android or ApplicationPlatform.iOS)
        {
            _reprojectionService = reprojectionService ?? throw new ArgumentNullException(nameof(reprojectionService));
        }

        _lazyOnlineLayers = new Lazy<IObservableCache<MapTileLayerSource, string>>(() =>
        {
            _onlineLayersSource.AddOrUpdate(GetTileLayers());

            return _onlineLayersSource.AsObservableCache();
        });

        // The directory scan and the watcher setup run once, on first access to OfflineLayers.
        // ExecutionAndPublication stops concurrent first readers from creating two watchers.
        _lazyOfflineLayers = new Lazy<IObservableCache<OfflineLayer, string>>(() =>
        {
            // Ensure the directory exists, else create it
            if (!Directory.Exists(_locations.OfflineLayersDirectory))
            {
                Logger.LogInformation("Offline layers directory did not exist previously");
                Directory.CreateDirectory(_locations.OfflineLayersDirectory);
            }

            // Watch for file changes.  Do it at a platform level since this never gets rebuilt when a project switch happens
            if (_application?.Platform == ApplicationPlatform.Desktop && shouldWatchForFileChanges)
            {
                _offlineLayersWatcher = new FileSystemWatcher(_locations.OfflineLayersDirectory);

                // Watch all files
                _offlineLayersWatcher.Filter = "*.*";

                // FileName covers create, delete and rename. LastWrite raises Changed while a file
                // is being written.
                _offlineLayersWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;

                _offlineLayersWatcher.Deleted += WhenOfflineLayerFileIsDeleted;
                _offlineLayersWatcher.Renamed += WhenOfflineLayerFileIsRenamed;
                _offlineLayersWatcher.Created += WhenOfflineLayerFileIsCreated;
                _offlineLayersWatcher.Changed += WhenOfflineLayerFileIsChanged;

                _offlineLayersWatcher.EnableRaisingEvents = true;
            }

            // First seed the SourceCache with the files that we know about.  Ignore files that don't exist on the filesystem.  Otherwise errors get logged
            var offlineLayers = new List<OfflineLayer>();
            foreach (var f in new DirectoryPath(_locations.OfflineLayersDirectory).GetFiles())
            {
                try
                {
                    // The third argument is passed as true here and on import. The watcher
                    // handlers use the default overload.
                    if (OfflineLayer.TryParseLayer(f, out var offlineLayer, true))
                    {
                        offlineLayers.Add(offlineLayer);
                    }
                }
                catch (IOException ioe)
                {
                    Logger.LogWarning(ioe, $"Failed to access offline layer file {f}");
                }
            }

            // The cache is diffed against the scan using OfflineLayer equality, so layers already
            // added through AddOrUpdateOfflineLayer are kept rather than re-added.
            _offlineLayersSource.EditDiff(offlineLayers, (layer, offlineLayer) => layer == offlineLayer);

            var offlineLayersCache = _offlineLayersSource.AsObservableCache();

            offlineLayersCache
                .Connect()
                .AutoRefreshOnObservable(_ => _offlineLayersSource.Connect());

            return offlineLayersCache;
        }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Sets if the file watcher is raising events (discovering changes in the file system. 
    /// Turn off when doing things like transferring data to prevent catalog timestamps from changing
    /// </summary>
    public void SetFileWatcherEventControlIfAvailable(bool enable)
    {
        if (_offlineLayersWatcher != null)
        {
            lock (_fileWatcherLock)
            {
                // The flag records that a disable call here is what turned events off. Enabling
                // therefore only re-arms a watcher this method stopped, and never one that was
                // already off.
                if (_offlineLayersWatcherWasEnabled && enable)
                {
                    _offlineLayersWatcher.EnableRaisingEvents = true;
                    _offlineLayersWatcherWasEnabled = false;
                }
                else if (!enable && _offlineLayersWatcher.EnableRaisingEvents)
                {
                    _offlineLayersWatcher.EnableRaisingEvents = false;
                    _offlineLayersWatcherWasEnabled = true;
                }
            }
        }
    }

    /// <summary>
    /// Background teardown kicked off by the most recent <see cref="OnProjectStorageClosed"/>. Completes once the
    /// detached vector tile handlers have been disposed.
    /// </summary>
    protected Task VectorTileHandlerTeardown { get; private set; }

    /// <summary>
    /// Blocks until the outstanding vector tile handler teardown has finished, if any, waiting at most 10 seconds.
    /// </summary>
    private void WaitForVectorTileHandlerTeardown()
    {
        var teardown = VectorTileHandlerTeardown;
        if (teardown == null)
        {
            return;
        }

        try
        {
            // Waits at most 10 seconds so shutdown cannot hang on a handler that will not dispose.
            // A timeout or fault is only logged.
            if (!teardown.Wait(TimeSpan.FromSeconds(10)))
            {
                Logger.LogWarning("Vector tile handler teardown from the last project close did not finish within 10s; continuing shutdown");
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Vector tile handler teardown from the last project close did not complete cleanly");
        }
    }

    private void OnProjectStorageClosed(object sender, EventArgs e)
    {
        // Snapshot + clear the registry synchronously so new registrations start from a clean slate.
        // Dispose the detached handlers off-thread so the project-close path does not wait on them, and track
        // the task so it can be waited on later (see WaitForVectorTileHandlerTeardown).
        var detached = DetachAllVectorTileHandlers();
        // With nothing detached, no task is started and the previous teardown task stays recorded.
        if (detached.Count == 0)
        {
            return;
        }

        // Handlers are disposed on a pool thread so the close event returns at once. The task is
        // kept so Dispose can wait on it.
        var teardown = Task.Run(() => DisposeVectorTileHandlers(detached));
        VectorTileHandlerTeardown = teardown;
        teardown.SafeFireAndForget(Logger);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    public IObservableCache<OfflineLayer, string> OfflineLayers => _lazyOfflineLayers.Value;

    public IObservableCache<MapTileLayerSource, string> OnlineLayers => _lazyOnlineLayers.Value;

    public MapTileLayerSource SelectedTileLayer
    {
        get => _selectedTileLayer;
        set
        {
            // Subscribers are only notified when the selection actually changes.
            if (!Equals(value, _selectedTileLayer))
            {
                _selectedTileLayer = value;
                _eventManager.RaiseEvent(this, EventArgs.Empty, nameof(BaseMapLayerUpdated));
            }
        }
    }

    public virtual async Task<OfflineLayer> ImportOfflineLayer(string filepath, Stream stream, bool autoRename, bool overwrite = false)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var fileName = Path.GetFileName(filepath);

        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("File name cannot be null or whitespace.", nameof(fileName));
        }

        try
        {
            // Import is already async work, so being more aggressive about looking to writing files/DB for data to
            // prevent conflicts in a multi-threaded environment
            SetFileWatcherEventControlIfAvailable(false);

            // Determine the base type of image just based on the file name and ensure that its supported by offline maps.
            // The result is also used to determine if the file is valid
            // Determine the type of offline layer based on file extension
            if (!OfflineLayer.TryParseLayer(filepath, out var tempOfflineLayer, true) || tempOfflineLayer.OfflineType is not (OfflineType.MBTile or OfflineType.Image))
            {
                throw new NotSupportedException(StringResources.UnsupportedOfflineLayerFile);
            }

            Logger.LogInformation("Importing offline map layer {FileName}", fileName);

            // Check if it is a tiff file and reproject it to WGS84 if necessary

            if (tempOfflineLayer.OfflineType == OfflineType.Image && _spatialReferenceServices != null)
            {
                var imageType = GeoImageMetaDataReader.GetImageType(stream);
                if (imageType == GeoImageMetaDataReader.ImageType.Tiff)
                {
                    // Reset stream for GeoTIFF operations
                    stream.Position = 0;

                    try
                    {
                        // Metadata parsing runs on the thread pool to keep it off the caller's
                        // thread.
                        var metadata = await Task.Run(async () =>
                        {
                            return await GeoImageMetaDataReader.Read(stream, _spatialReferenceServices, Logger);
                        });

                        if (metadata != null)
                        {
                            stream.Position = 0;
                            var geoTiffResult = await ImportTiffAsync(filepath, stream, metadata, autoRename, overwrite);

                            // A null result means no conversion took place, so the original file
                            // falls through to the plain copy below.
                            if (geoTiffResult != null)
                            {
                                await tempOfflineLayer.DisposeAsync();
                                return geoTiffResult;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex) when (ex is not NotSupportedException)
                    {
                        Logger.LogWarning(ex, "Failed to check/process GeoTIFF, proceeding with original file");
                    }

                    // Reset stream for normal tiff import (only if we didn't take a GeoTIFF path)
                    stream.Position = 0;
                }
            }

            // continue on with normal image import/file copying

            var destinationDirectory = new DirectoryPath(_locations.OfflineLayersDirectory);

            // Ensure the destination directory exists
            destinationDirectory.Touch();

            FilePath destinationFilePath = destinationDirectory.CombineWithFilePath(fileName);

            // Check if a file with the same name already exists in the destination
            if (File.Exists(destinationFilePath))
            {
                // On overwrite, the cached layer is disposed before the file is deleted, so its
                // open connection does not keep the file in use.
                if (overwrite)
                {
                    // Overwrite the existing file     
                    var existingLayer = _offlineLayersSource.Items.FirstOrDefault(x => x.FullPath == destinationFilePath);

                    if (existingLayer != null)
                    {
                        await existingLayer.DisposeAsync();
                        _offlineLayersSource.Remove(existingLayer);
                    }

                    // Remove it
                    File.Delete(destinationFilePath);
                }
                else if (autoRename)
                {
                    // Find the next available file name                        
                    var suffix = 2;

                    var extension = Path.GetExtension(fileName);

                    fileName = Path.GetFileNameWithoutExtension(fileName);

                    while (destinationFilePath.Exists)
                    {
                        destinationFilePath = destinationDirectory.CombineWithFilePath($"{fileName} {suffix}{extension}");

                        suffix++;
                    }
                }
                else
                {
                    throw new AlreadyExistsException(string.Format(StringResources.OfflineLayerAlreadyExistsMessageFormat, fileName));
                }
            }

            string[] sidecarFiles = null;
            string sidecarSourceStem = null;
            if (tempOfflineLayer.OfflineType == OfflineType.Image)
            {
                // Images must carry geo metadata. Without it ValidateReferenceImage throws and
                // nothing is copied.
                var metadata = await ValidateReferenceImage(stream);
                sidecarFiles = metadata?.SidecarFiles;
                sidecarSourceStem = Path.GetFileNameWithoutExtension(stream is FileStream sourceFileStream ? sourceFileStream.Name : filepath);
            }

            // The data is written to a .tmp name first and then moved. The watcher ignores .tmp
            // files, so a half-written file is never parsed as a layer.
            var tempFilePath = destinationDirectory.CombineWithFilePath($"{fileName}.tmp");

            stream.Position = 0;
            await stream.CopyToAsync(tempFilePath, overwrite).ConfigureAwait(false);
            // The caller's stream is disposed here, so the caller must not reuse it after a
            // successful copy.
            await stream.DisposeAsync().ConfigureAwait(false);

            File.Move(tempFilePath, destinationFilePath);

            //Validate MB Tiles now that copied over before we commit
            if (tempOfflineLayer.OfflineType == OfflineType.MBTile)
            {
                // An MBTile can only be opened as a database once it is on disk, so it is
                // validated after the move. An unsupported tile format deletes the file and
                // throws.
                await ValidateMbTile(destinationFilePath);
            }

            // Sidecar files found next to the source are copied beside the imported image.
            // Existing sidecars with the same name are replaced.
            if (sidecarFiles?.Length > 0)
            {
                foreach (var sidecar in sidecarFiles)
                {
                    var sidecarName = Path.GetFileName(sidecar);
                    if (!string.IsNullOrEmpty(sidecarSourceStem) && sidecarName.StartsWith(sidecarSourceStem, StringComparison.OrdinalIgnoreCase))
                    {
                        sidecarName = Path.GetFileNameWithoutExtension(destinationFilePath) + sidecarName.Substring(sidecarSourceStem.Length);
                    }
                    var sidecarDestination = destinationDirectory.CombineWithFilePath(sidecarName);
                    File.Copy(sidecar, sidecarDestination, overwrite: true);
                }
            }

            AnalyticsWrapper.TrackEvent("Importing Offline Layer", new Dictionary<string, string> { { "OfflineType", tempOfflineLayer.OfflineType.ToString() } });

            // This needs to happen since the temp offline layer holds a connection
            await tempOfflineLayer.DisposeAsync();

            // Create the actual offline layer
            OfflineLayer.TryParseLayer(destinationFilePath, out var offlineLayer, true);

            // Check if there is already an offline layer, and if so, dispose of it
            var existingOfflineLayerAtDest = _offlineLayersSource.Items.FirstOrDefault(x => x.Name == Path.GetFileName(destinationFilePath));

            if (existingOfflineLayerAtDest != null)
            {
                await existingOfflineLayerAtDest.DisposeAsync();
                _offlineLayersSource.Remove(existingOfflineLayerAtDest);
            }

            AddOrUpdateOfflineLayer(offlineLayer);

            return offlineLayer;
        }
        catch (Exception ex) when (ex is not AlreadyExistsException and not NotSupportedException)
        {
            Logger.LogError(ex, "Failed to import {FileName}", fileName);
            throw;
        }
        finally
        {
            // Runs on every exit path, so a failed import never leaves the watcher disabled.
            SetFileWatcherEventControlIfAvailable(true);
        }
    }

    private async Task<GeoImageMetaData> ValidateReferenceImage(Stream stream)
    {
        // A fresh SpatialReferenceServices is built from the directory for this read, rather than
        // reusing the injected instance.
        var metadata = await GeoImageMetaDataReader.Read(stream, new SpatialReferenceServices(_spatialReferenceDirectory, new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<SpatialReferenceServices>())), Logger);

        if (metadata == null)
        {
            throw new MissingMetaDataException(StringResources.DefaultMapLayer_MissingGeoMetadataMessage);
        }

        return metadata;
    }

    protected virtual async Task<OfflineLayer> ImportTiffAsync(
    string filepath,
    Stream stream,
    GeoImageMetaData metadata,
    bool autoRename,
    bool overwrite)
    {
        // Returning null tells ImportOfflineLayer to import the original file as is.
        if (_reprojectionService == null || _spatialReferenceServices == null)
        {
            Logger.LogWarning(
                "GeoTIFF reprojection services not available. ReprojectionService: {ReprojectionService}, SpatialReferenceServices: {SpatialReferenceServices}. Falling back to default import without reprojection support.",
                _reprojectionService != null ? "available" : "missing",
                _spatialReferenceServices != null ? "available" : "missing");
            return null;
        }

        var fileName = Path.GetFileName(filepath);

        var needsReprojection = await _reprojectionService.ShouldReprojectAsync(metadata, 1d);
        if (needsReprojection)
        {
            Logger.LogInformation(
                "GeoTIFF requires reprojection (epsg={SourceEpsg}, hasWkt={HasWkt})",
                metadata.SourceEpsgCode,
                !string.IsNullOrWhiteSpace(metadata.SourceWkt));

            // The user decides whether to reproject. A dismissed dialog counts as Cancel.
            var choice = await ShowReprojectionWarningAsync(fileName);

            switch (choice)
            {
                case ReprojectionChoice.Cancel:
                    Logger.LogInformation("User cancelled import for {FileName}", fileName);
                    // Thrown as OperationCanceledException so ImportOfflineLayer rethrows it
                    // instead of importing the original.
                    throw new OperationCanceledException("User cancelled GeoTIFF import");

                case ReprojectionChoice.ImportAsIs:
                    Logger.LogInformation("User chose to import {FileName} without reprojection", fileName);
                    // Importing as is still converts 16-bit data to 8-bit. A null result falls
                    // back to the original file.
                    if (metadata.BitsPerSample == 16)
                    {
                        stream.Position = 0;
                        var converted = await TryConvert16BitTo8BitAsync(filepath, stream, metadata, fileName, autoRename, overwrite);
                        if (converted != null)
                        {
                            return converted;
                        }
                    }
                    return null;

                case ReprojectionChoice.Reproject:
                default:
                    // The timeout covers the reprojection together with the import of its result.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(GeoTiffProcessingTimeoutMinutes)))
                    {
                        var progressMessage = await ProgressMessage.ShowAsync(
                            StringResources.MapLayer_ReprojectingGeoTiff);

                        var progress = new Progress<ReprojectionProgress>(p => progressMessage.UpdateStatus(p.Status));

                        try
                        {
                            try
                            {
                                stream.Position = 0;
                                using var reprojectedStream = await _reprojectionService.ReprojectToWgs84Async(
                                    stream,
                                    metadata,
                                    progress,
                                    cts.Token);

                                // The reprojected image is written to the system temp folder under
                                // a unique name, so concurrent imports cannot collide.
                                var reprojectedPath = Path.GetTempPath();
                                var tempFilePath = Path.Combine(reprojectedPath, $"reprojected_{Guid.NewGuid():N}.tif");
                                var tempWorldFilePath = Path.ChangeExtension(tempFilePath, ".tfw");

                                try
                                {
                                    // Write the reprojected stream to the temp file on disk (don't copy to new memory stream)
                                    reprojectedStream.Position = 0;
                                    using (var tempFile = File.Create(tempFilePath))
                                    {
                                        await reprojectedStream.CopyToAsync(tempFile);
                                    }

                                    // Compute geotransform for WGS84 world file
                                    reprojectedStream.Position = 0;
                                    // The world file uses the reprojected image's own pixel
                                    // dimensions, which may differ from the source.
                                    int width;
                                    int height;
                                    using (var reader = TiffPixelReader.Open(reprojectedStream))
                                    {
                                        width = reader.Width;
                                        height = reader.Height;
                                    }

                                    await WriteWorldFileAsync(
                                        tempWorldFilePath,
                                        metadata.BoundingBox,
                                        width,
                                        height);

                                    using var reprojectedFile = File.OpenRead(tempFilePath);
                                    // The converted file is imported through the normal path under
                                    // the original file name, so renaming and overwrite rules
                                    // still apply.
                                    var offlineLayer = await ImportOfflineLayer(filepath, reprojectedFile, autoRename, overwrite);

                                    await progressMessage.Hide();

                                    await ToastNotification.ShowSuccess(
                                        string.Format(StringResources.OfflineLayer_ReprojectedAndImportedFormat,
                                            Path.GetFileNameWithoutExtension(fileName)));

                                    return offlineLayer;
                                }
                                finally
                                {
                                    // Clean up temp files
                                    try { File.Delete(tempFilePath); }
                                    catch (Exception cleanupEx) { Logger.LogWarning(cleanupEx, "Failed to delete temp tiff file {Path}", tempFilePath); }
                                    try { File.Delete(tempWorldFilePath); }
                                    catch (Exception cleanupEx) { Logger.LogWarning(cleanupEx, "Failed to delete temp world file {Path}", tempWorldFilePath); }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                Logger.LogWarning("Reprojection was cancelled or timed out");
                                await progressMessage.Hide();

                                await await BlockingUserNotification.ShowError(
                                    GeoTiffTimeoutMessage,
                                    StringResources.MapLayer_ConversionTimedOut);

                                // Both a timeout and a failure are surfaced as cancellation, after
                                // the user has seen the error, so no fallback import happens.
                                throw new OperationCanceledException("GeoTIFF reprojection timed out");
                            }
                            catch (GeoTiffReprojectionException ex)
                            {
                                Logger.LogWarning(ex, "Reprojection failed");
                                await progressMessage.Hide();

                                // Show error to the user so they know what happened
                                await await BlockingUserNotification.ShowError(
                                    GeoTiffFailedMessage,
                                    StringResources.MapLayer_ConversionFailed);

                                throw new OperationCanceledException("GeoTIFF reprojection failed", ex);
                            }
                        }
                        finally
                        {
                            // Hide runs on every path, including after the explicit hides above.
                            await progressMessage.Hide();
                        }
                    }
            }
        }

        // No reprojection needed
        if (metadata.BitsPerSample == 16)
        {
            stream.Position = 0;
            return await TryConvert16BitTo8BitAsync(filepath, stream, metadata, fileName, autoRename, overwrite);
        }

        return null;
    }

    /// <summary>
    /// Asks the user whether to reproject the image, import it as is, or cancel the import.
    /// </summary>
    private async Task<ReprojectionChoice> ShowReprojectionWarningAsync(string fileName)
    {
        var message = string.Format(StringResources.MapLayer_ReprojectionWarningFormat, fileName);
        // Starts as Cancel, so closing the dialog without choosing an action cancels the import.
        var choice = ReprojectionChoice.Cancel;

        await await BlockingUserNotification.ShowWarning(
            message,
            StringResources.MapLayer_ImageConversionRequired,
            NotificationAction.ForAction(() => choice = ReprojectionChoice.Reproject, StringResources.MapLayer_Reproject),
            NotificationAction.ForAction(() => choice = ReprojectionChoice.ImportAsIs, StringResources.MapLayer_ImportAsIs),
            NotificationAction.ForAction(() => choice = ReprojectionChoice.Cancel, StringResources.Cancel));

        return choice;
    }

    /// <summary>
    /// Attempts to convert a 16-bit GeoTIFF to 8-bit via the reprojection service, then imports the result.
    /// Returns null when the service is unavailable so the caller can fall through to plain import.
    /// </summary>
    private async Task<OfflineLayer> TryConvert16BitTo8BitAsync(string filepath, Stream stream, GeoImageMetaData metadata,
        string fileName, bool autoRename, bool overwrite)
    {
        if (_reprojectionService == null)
        {
            return null;
        }

        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(GeoTiffProcessingTimeoutMinutes));

        var progressMessage = await ProgressMessage.ShowAsync(
            StringResources.MapLayer_ConvertingGeoTiff);

        var progress = new Progress<ReprojectionProgress>(p => progressMessage.UpdateStatus(p.Status));

        try
        {
            try
            {
                stream.Position = 0;
                using var converted8BitStream = await _reprojectionService.ConvertTo8BitAsync(stream, metadata, progress, cts.Token);

                // A null stream means the service made no conversion, so the caller imports the
                // original.
                if (converted8BitStream == null)
                {
                    await progressMessage.Hide();
                    return null;
                }

                Logger.LogInformation("16-bit GeoTIFF converted to 8-bit");

                var tempFilePath = Path.Combine(Path.GetTempPath(), $"converted_{Guid.NewGuid():N}.tif");
                var tempWorldFilePath = Path.ChangeExtension(tempFilePath, ".tfw");

                try
                {
                    using (var tempFile = File.Create(tempFilePath))
                    {
                        converted8BitStream.Position = 0;
                        await converted8BitStream.CopyToAsync(tempFile, cts.Token);
                    }

                    // Here the world file uses the source image size.
                    await WriteWorldFileAsync(
                        tempWorldFilePath,
                        metadata.BoundingBox,
                        metadata.ImageSize.Width,
                        metadata.ImageSize.Height);

                    using var convertedFile = File.OpenRead(tempFilePath);
                    var offlineLayer = await ImportOfflineLayer(filepath, convertedFile, autoRename, overwrite);

                    await progressMessage.Hide();

                    await ToastNotification.ShowSuccess(
                        string.Format(StringResources.OfflineLayer_ConvertedAndImportedFormat, Path.GetFileNameWithoutExtension(fileName)));

                    return offlineLayer;
                }
                finally
                {
                    try { File.Delete(tempFilePath); }
                    catch (Exception cleanupEx) { Logger.LogWarning(cleanupEx, "Failed to delete temp tiff file {Path}", tempFilePath); }
                    try { File.Delete(tempWorldFilePath); }
                    catch (Exception cleanupEx) { Logger.LogWarning(cleanupEx, "Failed to delete temp world file {Path}", tempWorldFilePath); }
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogWarning("Conversion was cancelled or timed out");
                await progressMessage.Hide();

                await await BlockingUserNotification.ShowError(
                    GeoTiffTimeoutMessage,
                    StringResources.MapLayer_ConversionTimedOut);

                // As with reprojection, a timeout or failure becomes a cancellation so the
                // original is not imported as a fallback.
                throw new OperationCanceledException("GeoTIFF conversion timed out");
            }
            catch (GeoTiffReprojectionException ex)
            {
                Logger.LogWarning(ex, "Conversion failed");
                await progressMessage.Hide();

                // Show error to the user so they know what happened
                await await BlockingUserNotification.ShowError(
                    GeoTiffFailedMessage,
                    StringResources.MapLayer_ConversionFailed);

                throw new OperationCanceledException("GeoTIFF conversion failed", ex);
            }
        }
        finally
        {
            await progressMessage.Hide();
        }
    }

    private static async Task WriteWorldFileAsync(string path, GeographicExtent bounds, int width, int height)
    {
        // Worked example for the world file below. With West -120, East -119 and width 1000, the X
        // pixel size is 0.001. With North 40, South 39 and height 500, the Y pixel size is -0.002.
        // It is negative because rows run from north to south.
        var pixelSizeX = (bounds.East - bounds.West) / width;
        var pixelSizeY = -((bounds.North - bounds.South) / height);
        // The world file anchors on the centre of the top-left pixel, so each corner is shifted by
        // half a pixel. In the example above this gives X = -119.9995 and Y = 39.999.
        var topLeftX = bounds.West + (pixelSizeX / 2);
        var topLeftY = bounds.North + (pixelSizeY / 2);

        // Six lines in the world file order: X pixel size, two zero rotation terms, Y pixel size,
        // then the X and Y of the top-left pixel centre. F15 keeps enough decimals for
        // degree-sized pixels.
        var worldFileContent = FormattableString.Invariant($"{pixelSizeX:F15}\n0.0\n0.0\n{pixelSizeY:F15}\n{topLeftX:F15}\n{topLeftY:F15}");

        await File.WriteAllTextAsync(path, worldFileContent);
    }

    private async Task ValidateMbTile(FilePath destinationFilePath)
    {
        // This service is passed as the file check for opening the database.
        var mbTileData = await MBTileData.CreateAsync(destinationFilePath, logger: Logger, mapLayerService: this);

        try
        {
            // Check tile format if available from top 10 common values https://maps.mail.ru/osm/tools/upload/values.html 
            if (mbTileData.Metadata != null &&
                mbTileData.Metadata.TryGetValue("format", out var format) &&
                !_supportedTileImageFormats.Contains(format.ToLower()))
            {
                Logger.LogWarning("Failed to identify tile image format.");

                await mbTileData.DisposeAsync();
                mbTileData = null;

                destinationFilePath.TryDelete();

                throw new NotSupportedMbTileImageFormatException(StringResources.DefaultMapLayer_UnsupportedMbTileFormatMessage);
            }
        }
        finally
        {
            if (mbTileData != null)
            {
                await mbTileData.DisposeAsync();
            }
        }
    }

    public virtual async Task DeleteOfflineLayer(OfflineLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);

        if (layer.Path.Exists)
        {
            // Do this within a try catch that notifies the user and continues to allow the application to function and
            // the user to be informed
            try
            {
                // The file is deleted inside a managed connection, so the layer's handle is
                // released first.
                await layer.ConnectAsync(new ResourceConnectionManager<FileInfo>(() => new FileInfo(layer.Path), async (fileInfo) => await fileInfo.TryDisposeAsync()),
                (fileInfo) =>
                {
                    // Delete the image file and any sidecar files (world file, metadata) so they don't linger
                    if (layer.OfflineType == OfflineType.Image)
                    {
                        try
                        {
                            // Sidecar failures are only logged, so the image itself is still
                            // deleted.
                            var (wld, metadata) = GeoImageMetaDataReader.GetSidecarFiles(layer.Path);
                            if (wld != null)
                            {
                                File.Delete(wld);
                            }
                            if (metadata != null)
                            {
                                File.Delete(metadata);
                            }
                        }
                        catch (IOException ioe)
                        {
                            Logger.LogWarning(ioe, "Failed to delete sidecar files for image layer");
                        }
                    }

                    // The main file is removed last, after its sidecars.
                    fileInfo.Delete();
                    return Task.CompletedTask;
                });

                // Final dispose on the resource if connected this way as a bit of a sanity check to make sure that the resource is disposed of correctly
                await layer.DisposeAsync();
            }
            catch (IOException ioe)
            {
                Logger.LogWarning(ioe, "Failed to delete offline layer");
                await ToastNotification.ShowError($"{StringResources.DefaultMapLayer_FailedToDeleteFile}{ioe.Message}");
            }
        }

        // Send it through the file handler to operate on catalog
        RemoveOfflineLayer(layer);
    }

    public event EventHandler BaseMapLayerUpdated
    {
        add => _eventManager.AddEventHandler(value);
        remove => _eventManager.RemoveEventHandler(value);
    }

    public event EventHandler<OfflineLayerUpdatedEventArgs> OfflineLayerUpdated
    {
        add => _eventManager.AddEventHandler(value);
        remove => _eventManager.RemoveEventHandler(value);
    }

    public void AddOrUpdateOfflineLayer(OfflineLayer layer)
    {
        Logger.LogDebug("Adding or updating offline layer {LayerName}", layer.Name);
        _offlineLayersSource.AddOrUpdate(layer);
    }

    protected void UpdateOnlineLayers(IEnumerable<MapTileLayerSource> layers)
    {
        // Online layers are diffed by reference, so an equal but new instance counts as a
        // replacement.
        _onlineLayersSource.EditDiff(layers, ReferenceEquals);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Wait for any in-flight vector tile handler teardown from the last project close
            WaitForVectorTileHandlerTeardown();

            // Detach and dispose the remaining vector tile handlers
            DisposeVectorTileHandlers(DetachAllVectorTileHandlers());

            // Dispose of online and offline layers
            if (_lazyOnlineLayers?.IsValueCreated ?? false)
            {
                _lazyOnlineLayers.Value.Dispose();
            }

            if (_lazyOfflineLayers?.IsValueCreated ?? false)
            {
                _lazyOfflineLayers.Value.Dispose();
            }

            _offlineLayersWatcher?.Dispose();

            _offlineLayersSource?.Dispose();
            _onlineLayersSource?.Dispose();
        }
    }

    /// <summary>
    /// No online base maps by default. Derived services supply them.
    /// </summary>
    protected virtual IEnumerable<MapTileLayerSource> GetTileLayers()
    {
        return [];
    }

    public void RemoveOfflineLayer(OfflineLayer layer)
    {
        Logger.LogDebug("Removing offline layer {LayerName}", layer.Name);
        _offlineLayersSource.RemoveKey(layer.Name);
    }

    private void WhenOfflineLayerFileIsCreated(object sender, FileSystemEventArgs e)
    {
        switch (Path.GetExtension(e.FullPath))
        {
            case ".tmp":
            // Temporary, extension-less and sync files are skipped. Import writes through .tmp
            // names.
            case "":
            case ".sync":
                return; // Ignore these since they are not tile cache files
        }

        try
        {
            if (OfflineLayer.TryParseLayer(e.FullPath, out var offlineLayer))
            {
                AddOrUpdateOfflineLayer(offlineLayer);
            }
        }
        catch (IOException ioe)
        {
            Logger.LogWarning(ioe, "Failed to read offline file after it was created");
        }
    }

    private void WhenOfflineLayerFileIsDeleted(object sender, FileSystemEventArgs e)
    {
        switch (Path.GetExtension(e.FullPath))
        {
            case ".tmp":
            case "":
            case ".sync":
                return; // Ignore these since they are not tile cache files
        }

        // Matched by full path, because a deleted file can no longer be parsed.
        if (OfflineLayers.Items.FirstOrDefault(x => x.Path.FullPath == e.FullPath) is { } offlineLayer)
        {
            RemoveOfflineLayer(offlineLayer);
        }
    }

    private void WhenOfflineLayerFileIsRenamed(object sender, RenamedEventArgs e)
    {
        // Unlike create and delete, extension-less names are not skipped here. The .tmp to final
        // rename during import falls through to the parse below.
        switch (Path.GetExtension(e.FullPath))
        {
            case ".tmp":
            case ".sync":
                return; // Ignore these since they are not tile cache files
        }

        // A rename is handled as a removal of the old path followed by an add of the new one.
        if (OfflineLayers.Items.FirstOrDefault(x => x.Path.FullPath == e.OldFullPath) is { } offlineLayer)
        {
            RemoveOfflineLayer(offlineLayer);
        }

        if (OfflineLayer.TryParseLayer(e.FullPath, out var newOfflineLayer))
        {
            AddOrUpdateOfflineLayer(newOfflineLayer);
        }
    }

    private void WhenOfflineLayerFileIsChanged(object sender, FileSystemEventArgs e)
    {
        // This fires for every single change inside the file like when a MBTile is being read it was constantly firing ( lock inside of sqlite).  
        // Make sure that it is not a temp tiff partial download file
        switch (Path.GetExtension(e.FullPath))
        {
            case ".tmp":
            case ".sync":
                return; // Ignore these since they are not tile cache files
        }

        // The file may still be locked by a writer while Changed fires, so read errors are only
        // logged.
        try
        {
            if (OfflineLayer.TryParseLayer(e.FullPath, out var offlineLayer))
            {
                AddOrUpdateOfflineLayer(offlineLayer);
            }
        }
        catch (IOException ioe)
        {
            Logger.LogWarning(ioe, "Failed to read offline file after it was changed");
        }
    }

    public Task<List<ReferenceLayerFeatureStyle>> GetStylesForLayer(OfflineLayer layer)
    {
        // works for vector handlers which inherit IVectorTileHandler
        if (TryGetVectorTileHandler(layer, out var handler))
        {
            return handler.GetStyles();
        }
        // Non-vector layers with no stored styles yield null rather than an empty list.
        if (layer.MetaData?.StyleMetaData == null)
        {
            return Task.FromResult<List<ReferenceLayerFeatureStyle>>(null);
        }
        return Task.FromResult(layer.MetaData.StyleMetaData.ToList());
    }

    public async Task UpdateStylesForOfflineLayer(OfflineLayer layer, List<ReferenceLayerFeatureStyle> styles)
    {
        if (TryGetVectorTileHandler(layer, out var handler))
        {
            await handler.UpdateFeatureStyles(styles);
        }
        else if (layer.MetaData != null)
        {
            // A copy of the metadata with the new styles is saved. The layer's own MetaData is
            // left unchanged.
            var metaData = layer.MetaData with { StyleMetaData = styles.ToArray() };
            await ReferenceLayerManager.SaveReferenceLayerSetting(metaData);
        }
        // Raised whether or not anything was stored.
        RaiseOfflineLayerUpdated(layer);
    }

    public void RaiseOfflineLayerUpdated(OfflineLayer layer)
    {
        _eventManager.RaiseEvent(this, new OfflineLayerUpdatedEventArgs(layer), nameof(OfflineLayerUpdated));
    }

    public void UpdateSearch(OfflineLayer layer, string searchText)
    {
        // raise only if the handler actually reported a change
        if (TryGetVectorTileHandler(layer, out var handler) && handler.UpdateLayerFilter(searchText))
        {
            RaiseOfflineLayerUpdated(layer);
        }
    }

    public string GetSearch(OfflineLayer layer)
    {
        if (TryGetVectorTileHandler(layer, out var handler))
        {
            return handler.GetLayerFilter();
        }
        return null;
    }

    public IVectorTileHandler CreateVectorTileHandler(OfflineLayer layer, MBTileData mbTileData)
    {
        // Remove and dispose any handler registered for a key-equal layer before creating a new one
        UnregisterVectorTileHandler(layer);

        var handler = InnerCreateVectorTileHandler(layer, mbTileData);
        // A null handler is returned to the caller but never registered.
        if (handler != null)
        {
            lock (_vectorTileHandlersLock)
            {
                _vectorTileHandlers[layer] = handler;
            }
        }
        return handler;
    }

    /// <summary>
    /// Removes and disposes the vector tile handler registered for <paramref name="layer"/>, if any.
    /// </summary>
    public void UnregisterVectorTileHandler(OfflineLayer layer)
    {
        IVectorTileHandler handler;
        lock (_vectorTileHandlersLock)
        {
            // The entry is removed under the lock and disposed outside it, so a slow Dispose does
            // not block other registry callers.
            if (!_vectorTileHandlers.Remove(layer, out handler))
            {
                return;
            }
        }

        DisposeVectorTileHandler(layer, handler);
    }

    /// <summary>
    /// Tries to get a registered handler by key equality.
    /// </summary>
    private bool TryGetVectorTileHandler(OfflineLayer layer, out IVectorTileHandler handler)
    {
        lock (_vectorTileHandlersLock)
        {
            return _vectorTileHandlers.TryGetValue(layer, out handler);
        }
    }

    /// <summary>
    /// Snapshots the handler registry and clears it atomically, returning the previously-registered pairs.
    /// Used by the project switch path so fresh registrations during teardown start from an empty registry.
    /// </summary>
    private List<KeyValuePair<OfflineLayer, IVectorTileHandler>> DetachAllVectorTileHandlers()
    {
        lock (_vectorTileHandlersLock)
        {
            // The copy and the clear happen under one lock, so a registration made after this
            // belongs to the new project and is not disposed with the old ones.
            var snapshot = _vectorTileHandlers.ToList();

            _vectorTileHandlers.Clear();

            return snapshot;
        }
    }

    private void DisposeVectorTileHandlers(List<KeyValuePair<OfflineLayer, IVectorTileHandler>> handlers)
    {
        foreach (var kvp in handlers)
        {
            DisposeVectorTileHandler(kvp.Key, kvp.Value);
        }
    }

    /// <summary>
    /// Disposes a vector tile handler if it is disposable, logging any failure.
    /// </summary>
    private void DisposeVectorTileHandler(OfflineLayer layer, IVectorTileHandler handler)
    {
        // Handlers that are not IDisposable need no cleanup and are skipped.
        if (handler is not IDisposable disposable)
        {
            return;
        }

        try
        {
            disposable.Dispose();
        }
        catch (Exception ex)
        {
            // Dispose failures are logged rather than thrown, so one bad handler does not stop the
            // rest of the list.
            Logger.LogWarning(ex, "Failed to dispose vector tile handler for offline layer {LayerName}", layer?.Name);
        }
    }

    public void UpdateGlobalSearch(string searchText)
    {
        List<KeyValuePair<OfflineLayer, IVectorTileHandler>> snapshot;
        lock (_vectorTileHandlersLock)
        {
            // Filters are applied on a snapshot, outside the lock. Handler calls and event
            // subscribers therefore run without holding the registry lock.
            snapshot = _vectorTileHandlers.ToList();
        }

        foreach (var kvp in snapshot)
        {
            // raise only if a handler actually changed
            if (kvp.Value.UpdateGlobalFilter(searchText))
            {
                RaiseOfflineLayerUpdated(kvp.Key);
            }
        }
    }

    /// <summary>
    /// Converts a vector-type-compatible <paramref name="fileName" /> file to a vector-tile
    /// mbtiles file and imports it. Not available here; shows an error and returns null.
    /// </summary>
    /// <param name="fileName">File name</param>
    /// <param name="autoRename">Should the new file be auto renamed?</param>
    /// <param name="overwrite">Should the new file be overwritten?</param>
    /// <param name="progressMessage">The ProgressMessage to be updated with messages</param>
    /// <returns>The imported offline layer, or null.</returns>
    public virtual async Task<OfflineLayer> ConvertVectorLayerToVectorTileThenImport(string fileName, bool autoRename,
        bool overwrite, ProgressMessage progressMessage)
    {
        // This base service cannot convert vector files. It always shows an error and returns
        // null.
        await await BlockingUserNotification.ShowError(StringResources.DefaultMapLayer_VectorConvertNotAvailableMobile,
            StringResources.DefaultMapLayer_FeatureNotAvailableMobile);
        return null;
    }

    /// <summary>
    /// Checks whether a vector tile handler is registered for the given layer.
    /// </summary>
    /// <param name="layer">Given layer</param>
    /// <returns>returns true if layer is a vector tile</returns>
    public bool IsLayerAVectorTile(OfflineLayer layer)
    {
        lock (_vectorTileHandlersLock)
        {
            // A layer counts as a vector tile only while a handler is registered for it. After a
            // project close this returns false until a new handler is created.
            return _vectorTileHandlers.ContainsKey(layer);
        }
    }

}
