using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using Galsanex.Model;
using Galsanex.Services.Georeferencing;
using Galsanex.ViewModel.Map;
using ICSharpCode.SharpZipLib.Zip;

namespace Galsanex.Services;

/// <summary>
/// What kind of reference layer a file is, how heavy it is to move, and its download from the
/// project's blob storage into the offline layers directory.
/// </summary>
public static class ReferenceLayerHelpers
{
    /// <summary>
    /// A single file above this size is asked about before it is moved.
    /// </summary>
    public const long LargeFileSizeInBytes = 100L * 1024 * 1024;

    public static LayerType? DetectLayerType(string fileName)
    {
        if (GalsanexFilePickerFilters.MapBoxVectorTile.MatchesExtension(fileName))
        {
            return LayerType.VectorTiles;
        }

        return FilePickerFilter.GeoImage.MatchesExtension(fileName) ? LayerType.ImageOverlay : null;
    }

    /// <summary>
    /// A zip is a whole package; a file over <see cref="LargeFileSizeInBytes"/> is a large single file.
    /// </summary>
    public static LayerWeight ComputeLayerWeight(string fileName, long fileSizeInBytes = 0)
    {
        if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".zip.tmp", StringComparison.OrdinalIgnoreCase))
        {
            return LayerWeight.ProjectPackage;
        }

        return fileSizeInBytes > LargeFileSizeInBytes ? LayerWeight.SingleFile : LayerWeight.Light;
    }

    /// <summary>
    /// Downloads the layer's blob into the offline layers directory, marking the layer as
    /// downloading meanwhile. A zipped package is unpacked there. Returns the layer file, or null
    /// when the layer is not in the cloud or the user declines a heavy download.
    /// </summary>
    public static async Task<FilePath?> DownloadReferenceLayer(ProjectReferenceLayerMetaData metaData, IApplication app, string deviceId,
        CancellationTokenSource tokenSource, IProgress<long>? progressHandler, Func<LayerWeight, Task<bool>> confirmWeight)
    {
        if (metaData.BlobKey == null)
        {
            return null;
        }

        var weight = ComputeLayerWeight(metaData.FileName, metaData.FileSizeInBytes);
        if (!await confirmWeight(weight))
        {
            return null;
        }

        var locations = app.Ioc.Get<ILocations>();
        var storage = app.Ioc.Get<IProjectStorage>();
        var downloadPath = Path.Combine(locations.OfflineLayersDirectory, metaData.FileName);
        var partialPath = downloadPath + ".download";

        await ReferenceLayerSyncStateFile.Save(metaData, locations, ReferenceLayerSyncStatus.Download);
        try
        {
            await using var blob = await storage.BlobStorageClient.DownloadReferenceLayer(metaData.BlobKey, metaData.FileName, tokenSource.Token);
            await using var file = File.Create(partialPath);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await blob.ReadAsync(buffer, tokenSource.Token)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), tokenSource.Token);
                total += read;
                progressHandler?.Report(total);
            }
        }
        catch
        {
            // A failed or cancelled download leaves neither a partial file nor a download in progress.
            File.Delete(partialPath);
            await ReferenceLayerSyncStateFile.Save(metaData, locations, ReferenceLayerSyncStatus.None);
            throw;
        }

        var layerPath = downloadPath;
        if (weight == LayerWeight.ProjectPackage && metaData.Name != metaData.FileName)
        {
            // A layer uploaded with its package comes as a zip of the layer file and its package.
            new FastZip().ExtractZip(partialPath, locations.OfflineLayersDirectory, null);
            File.Delete(partialPath);
            layerPath = Path.Combine(locations.OfflineLayersDirectory, metaData.Name);
        }
        else
        {
            File.Move(partialPath, downloadPath, true);
        }

        await ReferenceLayerSyncStateFile.Save(metaData, locations, ReferenceLayerSyncStatus.None);
        return new FilePath(layerPath);
    }
}
