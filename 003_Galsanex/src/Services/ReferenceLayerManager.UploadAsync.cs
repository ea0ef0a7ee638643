/*
 * Packages an offline reference layer into a temporary zip archive and uploads it to blob storage.
 * Inside the layer connection callback, the layer's data is added according to its type, followed
 * by optional entries for an online tile URL, data-use metadata and coordinate systems. After
 * that, a blob key is generated if the setting has none and the archive is uploaded incrementally.
 * On success the layer's sync state is cleared and the updated setting is saved. Failures are
 * logged, shown in an error toast and rethrown, and the temporary archive is deleted whether the
 * upload succeeds or not.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DynamicData;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Gis;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Serilog.Context;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map; using Galsanex;
using DorneBex.Core; using Galsanex.Ioc;

namespace Galsanex.Services;

public partial class ReferenceLayerManager
{
    public async Task UploadAsync(
        OfflineLayer offlineLayer,
        ProjectReferenceLayerMetaData metaData,
        CancellationToken cancellationToken,
        IProgress<long>? progressHandler = null)
    {
        // Stays null until the archive path has passed the source-file check, so the finally block
        // only ever deletes a temporary archive that this method created.
        string? zipFilePath = null;

        try
        {
            // The connection manager creates a plain object and releases nothing. The callback
            // does all of the archive work synchronously and returns a completed task.
            await offlineLayer.ConnectAsync(
                new ResourceConnectionManager<object>(() => new object(), _ => Task.CompletedTask, true),
                _ =>
                {
                    _ = zipFilePath?.EnsureLocationIsWritable(recursive: true);
                    // For example, RemoteLocationId r1 and FileName roads.gpkg give
                    // r1_roads.gpkg.zip in the temporary directory.
                    var zipFileName = $"{metaData.RemoteLocationId}_{metaData.FileName}.zip";
                    var filePath = Path.Join(Locations.TempDirectory, zipFileName);

                    var zipFilePathAsFilePath = new FilePath(filePath);
                    // Writing the archive over the layer's own file would destroy the source, so
                    // the upload is stopped.
                    if (zipFilePathAsFilePath.Fold == offlineLayer.Path.Fold)
                    {
                        _logger.LogWarning(
                            "Reference layer upload attempted while zip path matches source file: {ZipPath}",
                            (string)zipFilePathAsFilePath);
                        throw new InvalidOperationException("The reference layer archive path matches the layer's source file.");
                    }

                    zipFilePath = filePath;

                    // File.OpenWrite does not truncate, so a leftover archive longer than the new
                    // one would leave trailing bytes behind; deleting it first gives an empty
                    // file.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    _logger.LogWarning("Exporting reference layer zip archive: {LayerPath}", offlineLayer.FullPath);
                    // Both using declarations are disposed at the end of the callback, the archive
                    // before the stream. Disposing the archive writes the zip's central directory,
                    // and only then is the file a complete archive.
                    using var stream = File.OpenWrite(filePath);
                    using var archive = new ZipArchive(stream, ZipArchiveMode.Create);

                    // don't use shared project settings COs when creating reference layer archive
                    var archiveCoordinateSystems = (CoordinateSystems)_coordinateSystems.MostInheritedRoot.DeepClone();
                    var archiveDocument = new Document(string.Empty, new GalsanexProject(), Locations, coordinateSystems: archiveCoordinateSystems);

                    // Geodatabases go through AddGdbArchiveEntries, map packages and coverages are
                    // copied as a single entry under their file name, and the remaining file types
                    // go through the dataset export. Database and unknown types abort the upload.
                    switch (offlineLayer.Type)
                    {
                        case ReferenceLayerType.FileGeodatabase:
                            AddGdbArchiveEntries(archive, offlineLayer);
                            break;
                        case ReferenceLayerType.MapPackage:
                        case ReferenceLayerType.Coverage:
                            archive.CreateEntryFromFile(offlineLayer.Path, (string)offlineLayer.Path.FileName);
                            break;
                        case ReferenceLayerType.GeoPackage:
                        case ReferenceLayerType.PdfPackage:
                        case ReferenceLayerType.Raster:
                        case ReferenceLayerType.RasterCatalog:
                        case ReferenceLayerType.RasterCollection:
                        case ReferenceLayerType.Shapefile:
                        case ReferenceLayerType.TiffArchive:
                        case ReferenceLayerType.Vector:
                        {
                            // A dataset already registered at the layer's path in the archive
                            // document is added directly. Otherwise LoadDatasetFromSource loads it
                            // into that document from the metadata, and the callback adds it by
                            // dataset name under the layer's own name rather than its display
                            // name.
                            var dataset = archiveDocument.Project.DatasetManager.FirstOrDefault(d => d.FileSystemPath == offlineLayer.Path);
                            if (dataset is not null)
                            {
                                archive.AddDataset(dataset, offlineLayer.DisplayName, archiveDocument);
                            }
                            else
                            {
                                LoadDatasetFromSource(
                                    archiveDocument,
                                    metaData,
                                    datasetName => archive.AddDataset((IFileSystemDataset)archiveDocument.Project.DatasetManager[datasetName], ((ILayer)offlineLayer).Name, archiveDocument));
                            }

                            break;
                        }
                        case ReferenceLayerType.Database:
                            throw new NotSupportedException($"Reference layers can only be {ReferenceLayerType.MapBox} or a {OfflinePreferences.AllSupportedFileExtensions}");
                        default:
                            throw new NotSupportedException($"Reference layers can only be {ReferenceLayerType.MapBox} or a {OfflinePreferences.AllSupportedFileExtensions}");
                    }

                    // The tile server URL is written only for layers flagged as online that also
                    // have a URL.
                    if (offlineLayer.LayerState.HasFlag(LayerSource.Online) && metaData.TileServerUrl != null)
                    {
                        var onlineTiles = archive.CreateEntry(StaticStrings.PersistenceDefaults.ReferenceLayer.OnlineTilesFileName).Open();
                        using var onlineTilesWriter = new StreamWriter(onlineTiles);
                        onlineTilesWriter.Write(metaData.TileServerUrl.ToStringInvariant());
                        onlineTilesWriter.Close();
                    }

                    ReferenceLayerMetaData? referenceLayerMetaData = null;
                    // Metadata that is already the local-only subtype is used as given; any other
                    // setting is replaced by metadata derived from the layer's full path.
                    if (metaData is ReferenceLayerMetaData localOnlyMetaData)
                    {
                        referenceLayerMetaData = localOnlyMetaData;
                    }
                    else
                    {
                        referenceLayerMetaData = offlineLayer.FullPath.ToReferenceLayerMetaData(Locations);
                    }

                    // The data-use entry is written only when data-use details were found, and the
                    // security classification is taken from those same details.
                    var dataUseMetaData = referenceLayerMetaData?.DataUseMetaData;
                    if (dataUseMetaData is not null)
                    {
                        var dataUseUpload = new DataUseMetaDataUpload(
                            dataUseMetaData,
                            dataUseMetaData.SecurityClassificationId,
                            referenceLayerMetaData);

                        var metaDataStream = archive.CreateEntry(StaticStrings.PersistenceDefaults.ReferenceLayer.MetaDataFileName).Open();
                        using var textWriter = new StreamWriter(metaDataStream);
                        textWriter.Write(dataUseUpload.ToJson());
                        textWriter.Close();
                    }

                    var layerCoordinateSystems = ExtractCoordinateSystems(offlineLayer);
                    if (layerCoordinateSystems is not null)
                    {
                        var datasetMetaData = new ReferenceLayerDatasetMetaData(layerCoordinateSystems);

                        var csEntry = archive.CreateEntry(StaticStrings.PersistenceDefaults.ReferenceLayer.CoordinateSystemsFileName);
                        var csStream = csEntry.Open();
                        using var textWriter = new StreamWriter(csStream);

                        textWriter.Write(datasetMetaData.ToJson());

                        textWriter.Close();
                    }

                    return Task.CompletedTask;
                });

            // The record is copied with a newly generated key, so the setting saved after the
            // upload carries that key.
            if (metaData.BlobKey == null)
            {
                metaData = metaData with { BlobKey = FirebaseIDGenerator.GenerateID() };
            }

            // The archive is uploaded under the setting's file name, key, hash and size. The hash
            // and size are taken from the setting, not computed from the archive here.
            var contentInfo = await BlobStorageClient.IncrementiallyUploadFromFile(
                zipFilePath,
                metaData.FileName,
                metaData.Hash,
                metaData.BlobKey,
                metaData.FileSizeInBytes,
                cancellationToken,
                progressHandler).ConfigureAwait(false);

            // With a null result, the sync state and the setting are left as they were and no
            // error is raised.
            if (contentInfo is not null)
            {
                metaData = metaData with { UploadedAt = contentInfo.LastModified.DateTime };
                // Saving status None deletes the layer's hidden sync file. After that, the setting
                // with the new upload time is stored.
                await ReferenceLayerSyncStateFile.Save(offlineLayer, ReferenceLayerSyncStatus.None);
                await SaveReferenceLayerSetting(metaData);

                _logger.LogDebug($"File upload complete: {offlineLayer.FullPath}, BlobKey: {metaData.BlobKey}");
            }
        }
        catch (BlobAccessException e)
        {
            _logger.LogError(e, $"Failed to access blob: {e.StatusCode}");
            await ShowToastOnUI(new ToastNotification($"{StringResources.ReferenceLayer_UploadFailed}{e.Message}", severity: NotificationSeverity.Error));

            throw;
        }
        catch (Exception e)
        {
            var curMessage = e.Message;

            _logger.LogError(e, "Failed to upload reference layer");
            await ShowToastOnUI(new ToastNotification($"{StringResources.ReferenceLayer_UploadFailed}{curMessage}", severity: NotificationSeverity.Error));

            throw;
        }
        finally
        {
            // Runs after success, failure and cancellation alike.
            if (zipFilePath is not null)
            {
                File.Delete(zipFilePath);
            }
        }
    }

    private enum ImportCollisionChoice
    {
        None,
        Overwrite,
        KeepBoth,
        Cancel
    }
}
