/*
 * Adds interactive georeferencing and a lazily refreshed reference-layer metadata cache to the
 * manager. EditGeoreferenceAsync copies a layer's image (or its original source image) into a
 * fresh temporary folder, reads its metadata and passes the copy and its stored ground control
 * points to TryGeoreferenceImageAsync. That method waits for the dialog to close, converts the
 * points to WGS84, writes the georeferenced output and returns a GeoreferencedImport record, which
 * is then imported over or beside the old layer. Separately, Setting changes raise a staleness
 * flag, and UpdateCachedReferenceLayerMetaData rebuilds the cache under a semaphore and pushes
 * fresh metadata into loaded offline layers.
 */
using System.Collections.Concurrent;
using DynamicData;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Georeferencing;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Services.Georeferencing;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Georeferencing;
using Galsanex.ViewModel.Map; using Galsanex;
using DorneBex.Core.IO;
using GARRINIX.Geometry;
using DorneBex.Gis;
using System.Drawing;

namespace Galsanex.Services;

public partial class ReferenceLayerManager : IReferenceLayerManager, IDisposable
{
    /// <summary>
    /// Returns null when the dialog is cancelled, leaves any result incomplete, or an exception
    /// occurs; only the exception case logs and shows an error toast.
    /// </summary>
    private async Task<GeoreferencedImport?> TryGeoreferenceImageAsync(FilePath imageFile, GeoImageMetaData imageMetaData, ISelectableLayerMapViewModel map,
        IReadOnlyList<GroundControlPoint>? seedGcps)
    {
        try
        {
            GeoreferenceImageMessage georeferenceMessage = new(imageFile, imageMetaData, map)
            {
                SeedGcps = seedGcps
            };
            // The method awaits the dialog's Hidden event instead of relying on Show's return, so
            // the user's outcome is read only after the dialog has closed; TrySetResult tolerates
            // Hidden being raised more than once.
            TaskCompletionSource<bool> hiddenCompletion = new();
            void OnGeoreferenceMessageHidden(object? sender, AsyncEventArgs e)
            {
                hiddenCompletion.TrySetResult(georeferenceMessage.WasSuccessful);
            }
            georeferenceMessage.Hidden += OnGeoreferenceMessageHidden;

            await georeferenceMessage.Show();
            _ = await hiddenCompletion.Task;

            // The transform and both point lists must all be present; a successful flag alone is
            // not enough to continue.
            if (!georeferenceMessage.WasSuccessful || georeferenceMessage.ResultTransform is null || georeferenceMessage.ResultGcps is null)
            {
                return null;
            }

            ProgressMessage progressMessage = await ProgressMessage.ShowAsync(StringResources.GcpApplyingGeoreference);
            try
            {
                IReadOnlyList<GroundControlPoint> wgs84Points = ToWgs84(georeferenceMessage.ResultGcps);
                // With an identity projector the dialog's transform is already in WGS84 terms and
                // is used as is; otherwise it is recalculated from the converted points so it
                // matches the coordinates handed to the writer.
                AffineTransformParameters transform = _mapCoordinateProjector.IsIdentity
                    ? georeferenceMessage.ResultTransform
                    : AffineTransformCalculator.Calculate(wgs84Points);
                GeoreferencedImageResult image = await _georeferencedImageWriter.WriteAsync(imageFile, transform, wgs84Points);
                // Differing full paths mean the writer produced a new file, as when a TIFF is
                // written out as PNG; the source is then marked for deletion and the output's
                // folder for cleanup.
                bool tiffWasConvertedToPng = image.OutputImage.FullPath != imageFile.FullPath;
                // The record keeps the dialog's own points in map-projection coordinates, not the
                // WGS84 list passed to the writer.
                return new(image.OutputImage, georeferenceMessage.ResultGcps,
                    SourceTiffToDelete: tiffWasConvertedToPng ? imageFile : null,
                    TemporaryDirectoriesToCleanup: tiffWasConvertedToPng ? [Path.GetDirectoryName(image.OutputImage.FullPath)!] : null,
                    CoverageExtent: image.Extent);
            }
            finally
            {
                // Runs whether or not writing succeeded; an exception still propagates to the
                // outer catch after the progress message is hidden.
                await progressMessage.Hide();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to georeference {Image}", imageFile.Name);
            await ToastNotification.ShowError(StringResources.GcpGeoreferencingFailed);
            return null;
        }
    }

    /// <summary>
    /// Edits the geo reference of a layer.
    /// </summary>
    /// <remarks>
    /// Sends the layer's ground control points and a copy of its image to the GCP picker and, on
    /// success, imports the output, removing the old layer when the output got a different name.
    /// </remarks>
    public async Task<bool> EditGeoreferenceAsync(OfflineLayer layer, ISelectableLayerMapViewModel map)
    {
        // Everything under one short-lived work area that is removed when done.
        var tempDir = Path.Combine(Path.GetTempPath(), $"Georeference_{Guid.NewGuid():N}");
        // The finally block removes the temporary folder on every path, including the early
        // returns and the catch.
        try
        {
            Directory.CreateDirectory(tempDir);

            // Use the original image beside the layer when it exists, otherwise the layer's own file.
            var source = layer.MetaData?.ImageMetaData;
            var workingPath = layer.Path;
            var workingName = layer.FileName;
            var originalName = source?.OriginalImageFileName;
            // When the metadata names an original image and that file sits in the layer's folder,
            // it is used as the working source instead of the layer file, and the working name
            // drops that original's extension.
            if (originalName != null)
            {
                var shadow = new FilePath(Path.Combine(
                    Path.GetDirectoryName(layer.Path.FullPath)!, originalName));
                if (shadow.Exists)
                {
                    workingPath = shadow;
                    workingName = Path.GetFileNameWithoutExtension(originalName);
                }
            }

            var copy = new FilePath(Path.Combine(tempDir, workingName));
            // Both the dialog and the writer work on this copy, so the layer's files stay
            // untouched until the import step; the folder is new, so the copy cannot collide.
            File.Copy((string)workingPath, (string)copy);

            GeoImageMetaData imageMetaData;
            // The stream is closed before the dialog opens so the copy is not held open while it
            // is being georeferenced.
            await using (var stream = new FileStream(
                (string)copy, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                imageMetaData = await GeoImageMetaDataReader.TryRead(
                    stream, SpatialReferenceServices, _logger);
            }

            // An empty image size is how a failed metadata read is detected here.
            if (imageMetaData.ImageSize.IsEmpty)
            {
                await ToastNotification.ShowError(StringResources.GcpUnableToReadImage);
                return false;
            }

            var existingGcps = source?.GeoreferencingGcps;
            // Three points are the minimum that determine an affine transform, whose six
            // parameters each point constrains with two equations.
            if (existingGcps is null || existingGcps.Count < 3)
            {
                await ToastNotification.ShowError(StringResources.GcpGeoreferencingFailed);
                return false;
            }

            // The stored points seed the dialog so the user edits the existing georeference
            // instead of starting over.
            var import = await TryGeoreferenceImageAsync(copy, imageMetaData, map, existingGcps);
            if (import is null) // cancelled
                return false;

            // Compared case-insensitively; an unchanged name overwrites the existing layer, while
            // a new name, such as after a TIFF-to-PNG conversion, imports alongside it and deletes
            // the old layer only if that import succeeded.
            var isRenamed = !string.Equals(import.FileToImport.Name, layer.FileName,
                StringComparison.OrdinalIgnoreCase);
            var result = await ImportOfflineLayerFile(import.FileToImport, map, autoRename: false, overwrite: !isRenamed, precomputedImport: import);

            if (result && isRenamed)
                await MapLayerService.DeleteOfflineLayer(layer);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to edit the georeference of {Layer}", layer.Name);
            await ToastNotification.ShowError(StringResources.GcpGeoreferencingFailed);
            return false;
        }
        finally
        {
            TryDeleteDirectory(tempDir);
        }
    }

    /// <summary>
    /// The dialog's points carry map-projection coordinates; the writers take WGS84.
    /// </summary>
    private IReadOnlyList<GroundControlPoint> ToWgs84(IReadOnlyList<GroundControlPoint> gcps)
    {
        // An identity projector returns the same list instance; otherwise a new list is built.
        if (_mapCoordinateProjector.IsIdentity)
            return gcps;
        return gcps.Select(gcp =>
        {
            Point2D wgs84 = _mapCoordinateProjector.ToWgs84(new Point2D(gcp.Longitude, gcp.Latitude));
            // The with-expression keeps every other field of each point; X maps back to longitude
            // and Y to latitude.
            return gcp with { Longitude = wgs84.X, Latitude = wgs84.Y };
        }).ToList();
    }

    public Task<IReadOnlyList<OfflineReferenceLayerMetaData>> GetReferenceLayerMetaData() =>
        UpdateCachedReferenceLayerMetaData();

    public async Task<DynamicData.IObservableCache<OfflineReferenceLayerMetaData, string>> GetReferenceLayerMetaDataObservableCache()
    {
        // The cache is refreshed first so the observable view starts with current items.
        await UpdateCachedReferenceLayerMetaData().ConfigureAwait(false);
        return _cachedReferenceLayerMetaData.AsObservableCache();
    }

    public async Task<bool> ImportReferenceLayer(ISelectableLayerMapViewModel map)
    {
        FilePath? importFile = await _filePickerService.PickFile(StringResources.ReferenceLayer_ImportPickerTitle,
            FilePickerFilter.OfflineReferenceLayer);
        // A cancelled picker yields null, and the short-circuit returns false without attempting
        // an import.
        return importFile != null && await ImportOfflineLayerFile(importFile, map);
    }

    /// <summary>
    /// A stored setting changed locally, so the reference layer settings are read again on the next request.
    /// </summary>
    private void OnProjectDataChanged(object sender, DataObjectChangedEventArgs e)
    {
        // Only the flag is set here; the reload happens on the next metadata request rather than
        // on every change.
        if (e.ChangedTypesInclude<Setting>())
            _cacheRequiresInvalidation = true;
    }

    public void Dispose()
    {
        // All four event subscriptions are removed before the cache and semaphore are disposed, so
        // no handler can reach disposed objects afterwards.
        _storageManager.ActiveStorageChanged -= OnActiveStorageChanged;
        ProjectStorage.SyncCompleted -= OnProjectSynchronized;
        ProjectStorage.DataChanged -= OnProjectDataChanged;
        ProjectStorage.Initialized -= OnProjectStorageInitialized;
        _cachedReferenceLayerMetaData.Dispose();
        _cacheUpdateSemaphore.Dispose();
    }

    private async Task<IReadOnlyList<OfflineReferenceLayerMetaData>> UpdateCachedReferenceLayerMetaData()
    {
        // Fast path: when nothing is stale, the current items are returned without taking the
        // semaphore.
        if (!_cacheRequiresInvalidation)
        {
            return _cachedReferenceLayerMetaData.Items;
        }

        await _cacheUpdateSemaphore.WaitAsync().ConfigureAwait(false);

        try
        {
            // Every reference layer is stored under this primary key and told apart by its
            // SecondaryKey.
            IReadOnlyCollection<Setting> referenceLayerSettings = await ProjectStorage.GetSettings("reference-layers");
            
            Dictionary<string, Setting> settingsBySecondaryKey = [];

            foreach (Setting setting in referenceLayerSettings)
            {
                if (setting.SecondaryKey == null)
                {
                    _logger.LogWarning("Missing reference layer name");
                    continue;
                }

                // Settings of any type other than Local are ignored.
                if (setting.Type != SettingType.Local)
                {
                    continue;
                }

                // Check for duplicate settings, if we find it, keep the one that was updated most recently. Shouldn't happen but it could due to a bug
                // the lead to a crash in older versions
                if (settingsBySecondaryKey.TryAdd(setting.SecondaryKey, setting) == false)
                {
                    _logger.LogWarning("Failed to add reference layer metadata. Duplicate setting may exist");

                    // The entry already in the dictionary stays only if its LocalUpdated is
                    // strictly later; for example, equal timestamps let the later-enumerated
                    // setting replace it.
                    if (!settingsBySecondaryKey.TryGetValue(setting.SecondaryKey, out Setting? settingInCollection) || !(settingInCollection.LocalUpdated > setting.LocalUpdated))
                    {
                        settingsBySecondaryKey[setting.SecondaryKey] = setting;
                    }
                }
            }

            List<OfflineReferenceLayerMetaData> referenceLayerMetaData = [];
            
            foreach (Setting setting in settingsBySecondaryKey.Values)
            {
                ProjectReferenceLayerMetaData metaData = setting.GetValue<ProjectReferenceLayerMetaData>();

                // Each layer's sync state file is loaded one at a time, in dictionary order.
                ReferenceLayerSyncStateFile syncStateFile = await ReferenceLayerSyncStateFile.Get(metaData, _locations);
                
                referenceLayerMetaData.Add(new OfflineReferenceLayerMetaData(metaData, syncStateFile));
            }

            _logger.LogDebug($"Updating reference layer metadata cache from {_cachedReferenceLayerMetaData.Count} to {referenceLayerMetaData.Count}");
            
            // EditDiff compares with the type's == operator, so only items that differ from the
            // cached ones are changed in the observable cache.
            _cachedReferenceLayerMetaData.EditDiff(referenceLayerMetaData, (o1, o2) => o1 == o2);
            // Cleared only after a successful rebuild, so an exception leaves the cache marked
            // stale and the next call retries.
            _cacheRequiresInvalidation = false;

            // Sync up the offline layers if they exist in the current map. Not new from sync was these will be different instances
            foreach (OfflineLayer layer in MapLayerService.OfflineLayers.Items.ToList())
            {
                // The map's layers are snapshotted with ToList before loading; each one takes the
                // first rebuilt entry whose FileName matches, and layers without metadata or a
                // match are left unchanged.
                if (layer.MetaData is not null)
                {
                    OfflineReferenceLayerMetaData? updated = referenceLayerMetaData.FirstOrDefault(r => r.FileName == layer.MetaData.FileName);
                    if (updated is not null)
                    {
                        layer.LoadMetaData(updated);
                    }
                }
            }
            
            return _cachedReferenceLayerMetaData.Items;
        }
        finally
        {
            // Released in finally so a failed reload does not block later refreshes.
            _cacheUpdateSemaphore.Release();
        }
    }

    /// <summary>
    /// Passed to ImportOfflineLayerFile as the precomputed import; the optional members carry the
    /// replaced source, the folders to remove and the written image's extent.
    /// </summary>
    public record GeoreferencedImport(FilePath FileToImport, IReadOnlyList<GroundControlPoint> Gcps, FilePath? SourceTiffToDelete = null, IReadOnlyList<string>? TemporaryDirectoriesToCleanup = null, GeographicExtent? CoverageExtent = null);
}
