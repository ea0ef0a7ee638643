using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map;
using GARRINIX.Geometry;
using Microsoft.Extensions.Logging;
using Galsanex.Services;

namespace Galsanex.ViewModel.Map;

public partial record OfflineLayer(string Name, FilePath Path, OfflineType OfflineType) : IFileConnectionHandler, IAsyncDisposable {
    public event EventHandler? MetaDataChanged;
    /// <summary>
    /// FileInfo caches file attributes after they are first read, so LastWriteTime does not show
    /// later writes to the file while this instance lives.
    /// </summary>
    public FileInfo FileInfo { get; init; } = new FileInfo(Path);
    public DateTime LastWriteTime => FileInfo.LastWriteTime;
    public string FileName => Path.Name;

    public string FullPath => Path.FullPath;
    public long FileSizeInBytes => Path.FileSizeInBytes;
    public DirectoryPath Directory => Path.Parent;

    private readonly FileConnectionHandler _fileConnectionHandler = new(Path);
    private string? _fileHash;

    /// <summary>
    /// The hash is cached after the first successful computation; if it throws, the field stays
    /// null and the next call computes it again.
    /// </summary>
    public async Task<string> GetFileHash() =>
        _fileHash ??= await _fileConnectionHandler.ComputeFileHash();
    
    public Task<TResult> ConnectAsync<TConnection, TResult>(
        ResourceConnectionManager<TConnection> connectionManager,
        Func<TConnection, TResult> operation) where TConnection : class =>
        _fileConnectionHandler.ConnectAsync(connectionManager, operation);

    public Task ConnectAsync<TConnection>(
        ResourceConnectionManager<TConnection> connectionManager,
        Func<TConnection, Task> operation) where TConnection : class =>
        _fileConnectionHandler.ConnectAsync<TConnection>(connectionManager, operation);

    public Task<TResult> ConnectAsync<TResult, TConnection>(
        ResourceConnectionManager<TConnection> connectionManager,
        Func<TConnection, Task<TResult>> operation) where TConnection : class =>
        _fileConnectionHandler.ConnectAsync<TResult, TConnection>(connectionManager, operation);

    public Task CloseManagerPermanently<TConnection>(ResourceConnectionManager<TConnection> connectionManager) where TConnection : class =>
        _fileConnectionHandler.CloseManagerPermanently(connectionManager);
    

    /// <summary>
    /// Assigning the result also clears MetaData when the file is gone and no stored setting
    /// exists, because the static overload then returns null.
    /// </summary>
    public async Task<OfflineReferenceLayerMetaData?> LoadMetaData(IReferenceLayerManager referenceLayerManager) =>
        MetaData = await LoadMetaData(this, referenceLayerManager);
    /// <summary>
    /// Reads the geographic extent from the image's own georeferencing (GeoTIFF tags or sidecar
    /// files) into the setting. Throws when the image cannot be read.
    /// </summary>
    private static async Task<ProjectReferenceLayerMetaData> LoadImageGeographicExtentFromFile(
        IReferenceLayerManager referenceLayerManager,
        FileStream fileStream,
        ProjectReferenceLayerMetaData setting) {
        var app = referenceLayerManager.App;
        var imageMetaData = await GeoImageMetaDataReader.Read(
            fileStream,
            app.Ioc.Get<GARRINIX.CoordinateSystems.ISpatialReferenceServices>(),
            app.Ioc.Get<ILogger>());
        return imageMetaData.BoundingBox is null ? setting : setting with { Extent = imageMetaData.BoundingBox };
    }

    public static async Task<OfflineReferenceLayerMetaData?> LoadMetaData(OfflineLayer layer, IReferenceLayerManager referenceLayerManager) {
        var projectReferenceLayerMetaData =
            await referenceLayerManager.GetReferenceLayerMetaData();
        ProjectReferenceLayerMetaData? existingSetting = projectReferenceLayerMetaData
            ?.FirstOrDefault(d => d.FileName == layer.FileName);

        // Stored settings are matched by file name only. A file with no stored setting gets a
        // fresh one built from its size and hash; only the MBTile branch below saves it.
        if (layer.Path.Exists && existingSetting == null) {
            existingSetting = new ProjectReferenceLayerMetaData(
                null,
                layer.FileName,
                layer.Path.FileSizeInBytes,
                await layer.GetFileHash(),
                false);
        }

        if (existingSetting != null) {
            if (layer.OfflineType == OfflineType.Image) {
                await layer.ConnectAsync<FileStream>(new ResourceConnectionManager<FileStream>(
                        () => new FileStream(
                            layer.FullPath, 
                            FileMode.Open, 
                            FileAccess.Read), 
                        _ => Task.CompletedTask,
                        true),
                    async fileStream => {
                        try {
                            existingSetting = await LoadImageGeographicExtentFromFile(
                                referenceLayerManager,
                                fileStream,
                                existingSetting);
                        }
                        catch (Exception e) {
                            var logger = referenceLayerManager.App.Ioc.Get<ILogger>();
                            logger.LogWarning(e, "Failed to read geographic extent from image file for reference layer {FileName}", layer.FileName);

                            // Rethrow unless a stored extent is available
                            if (existingSetting.Extent is null) throw;
                        }

                        await fileStream.DisposeAsync();
                    });

            } else if (layer.OfflineType == OfflineType.MBTile && existingSetting.IsVectorTile is null ) {
                // Raster tiles can also have StyleMetaData, so use IsVectorTile instead of HasStyling
                // to avoid incorrectly marking raster tiles as vector tiles
                if (existingSetting.StyleMetaData?.Length > 0) {
                    existingSetting = existingSetting with { IsVectorTile = true };
                }
                else {
                    var logger = referenceLayerManager.App.Ioc.Get<ILogger>();
                    // Re-open and set vector status, as well as assume default comment and editing status
                    await using MBTileData mbTileData = await MBTileData.CreateAsync(
                        layer.Path, 
                        logger,
                        layer, 
                        referenceLayerManager.MapLayerService, 
                        loadTileHandler: false);
                    existingSetting = existingSetting with { IsVectorTile = mbTileData.IsVectorTile };
                }
                
                // Save the vector tile status
                await referenceLayerManager.SaveReferenceLayerSetting(existingSetting);
            }
        }

        // Reached only when the file is missing and no stored setting matches its name.
        if (existingSetting == null)
        {
            return null;
        }

        // Make Sync File meta-data if it was not saved
        // layer.MetaData and ReferenceLayerSyncStateFile.Get both need GetProjectReferenceLayerMetaData
        // to be previously updated
        var syncState = await ReferenceLayerSyncStateFile.Get(layer);
        // Going through the property raises MetaDataChanged if the value differs.
        layer.MetaData =
            new OfflineReferenceLayerMetaData(existingSetting, syncState);

        return layer.MetaData;
    }
    
    /// <summary>
    /// Reloads the reference layer metadata to pick up a missing geographic extent of an image layer.
    /// Only acts when the metadata exists but Extent is still null.
    /// </summary>
    public async Task ReloadMissingExtentAsync(IReferenceLayerManager referenceLayerManager, ILogger logger) {
        if (OfflineType != OfflineType.Image || MetaData is null || MetaData.Extent is not null){
            // No work to do if we are not an image or already have extent on meta-data
            return;
        }
        try {
            // Failures are logged and not rethrown; MetaData keeps its previous value because the
            // throw happens before it is assigned.
            await LoadMetaData(referenceLayerManager);
        }
        catch (Exception ex) {
            logger.LogWarning(ex, "Failed to reload the missing extent for reference layer {FileName}", FileName);
        }
    }

    /// <summary>Returns the geographic bounding box of this layer (before offset).</summary>
    public GeographicBoundingBox? BoundingBox => MetaData?.Extent is not null
        ? new GeographicBoundingBox(MetaData.Extent) : null;

    /// <summary>
    /// Returns the render-time bounding box, which is the base extent shifted by the layer's
    /// X/Y offset (in metres). Uses geodesic destination-point math to preserve scale.
    /// When no offset is set, returns the base BoundingBox unchanged.
    /// </summary>
    public GeographicBoundingBox? GetOffsetBounds() {
        double? xOffset = MetaData?.ImageMetaData?.XOffsetMeters;
        double? yOffset = MetaData?.ImageMetaData?.YOffsetMeters;
        // An offset of zero on both axes returns the unshifted box.
        if ((xOffset is null or 0) && (yOffset is null or 0)) {
            return BoundingBox;
        }
        double y = yOffset ?? 0;
        double x = xOffset ?? 0;
        return GetOffsetBounds(x, y);
    }

    public GeographicBoundingBox? GetOffsetBounds(double x, double y) {
        if (BoundingBox == null)
        {
            return null;
        }
        // Positive x moves east and positive y moves south. For example, x = 3 and y = 4 give a
        // distance of 5 m, theta ≈ 53.13° and a bearing ≈ 143.13°. The offset (0, 10) gives a
        // bearing of 180°.
        double distanceMeters = Math.Sqrt(Math.Pow(y, 2) + Math.Pow(x, 2));
        double theta = Math.Atan2(y, x);
        double bearingDegrees = theta * 180.0 / Math.PI + 90.0;

        // Both corners move by the same bearing and distance, so the box keeps its corner order.
        var offsetNE = GeoMath.GetDestinationCoordinate(
            BoundingBox.NorthEast, bearingDegrees, distanceMeters);
        var offsetSW = GeoMath.GetDestinationCoordinate(
            BoundingBox.SouthWest, bearingDegrees, distanceMeters);

        // The arguments are SW Y, SW X, NE Y, NE X.
        return new GeographicBoundingBox(
            offsetSW.Y, offsetSW.X, offsetNE.Y, offsetNE.X);
    }

    /// <summary>
    /// GeographicMetaData added after reading from disk
    /// </summary>
    public OfflineReferenceLayerMetaData? MetaData {
        get => _metaData;
        private set {
            // The event fires only when the value changes according to the metadata type's !=
            // operator, so setting an equal value again is silent.
            if (_metaData != value)
            {
                _metaData = value;
                MetaDataChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    
    private OfflineReferenceLayerMetaData? _metaData;
    /// <summary>
    /// Returns false for a blank path, a missing file, a path FilePath cannot parse, or an
    /// unrecognised extension. The vector tile filter is checked first, so a path that matches both
    /// filters becomes an MBTile layer.
    /// </summary>
    public static bool TryParseLayer(
        string path, 
        out OfflineLayer? layer,
        bool throwIfFileCannotBeAccessed = true)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            layer = null;
            return false;
        }
        FilePath offlineFilePath;
        try
        {
            offlineFilePath = new FilePath(path);
            if (!offlineFilePath.Exists)
            {
                layer = null;
                return false;
            }
        }
        catch
        {
            layer = null;
            return false;
        }
        try {
            if (GalsanexFilePickerFilters.MapBoxVectorTile.MatchesExtension(path))
            {
                layer = new OfflineLayer(offlineFilePath.Name,
                    offlineFilePath,
                    OfflineType.MBTile);
                return true;
            }
            if (FilePickerFilter.GeoImage.MatchesExtension(path))
            {
                layer = new OfflineLayer(offlineFilePath.Name,
                    offlineFilePath,
                    OfflineType.Image);
                return true;
            }
        }
        catch (IOException)
        {
            // If the file cannot be accessed due to being, e.g., in use, throw.
            if (throwIfFileCannotBeAccessed)
            {
                // With the flag off, an IOException falls through to return false.
                throw;
            }
        }
        layer = null;
        return false;
    }
    
    public async ValueTask DisposeAsync() => 
        await _fileConnectionHandler.DisposeAsync();
    
    /// <summary>
    /// Load Meta Data from an existing instance, such as one already loaded in a main process
    /// </summary>
    public void LoadMetaData(OfflineReferenceLayerMetaData metaData) {
        // The check compares against Name, not FileName. A null metaData also fails it and throws.
        if (metaData?.FileName != Name) {
            throw new InvalidOperationException(
                "Metadata must match offline layer");
        }

        MetaData = metaData;
    }

    /// <summary>
    /// Resets MetaData
    /// </summary>
    public void ResetMetaData() {
        // The field is written directly, so MetaDataChanged is not raised.
        _metaData = null; 
    }

    /// <summary>
    /// Opens a downloaded layer file with its project metadata; the layer is then in step with the cloud.
    /// </summary>
    public static OfflineLayer OpenLayer(FilePath path, ProjectReferenceLayerMetaData metaData) {
        if (!TryParseLayer(path, out var layer) || layer == null) {
            throw new NotSupportedException($"{path} is not a reference layer file");
        }

        layer.MetaData = new OfflineReferenceLayerMetaData(metaData,
            new ReferenceLayerSyncStateFile(ReferenceLayerSyncStatus.None, ReferenceLayerSyncStateFile.GetSyncStateFilePath(path)));
        return layer;
    }
}
