/*
 * Keeps a reference layer's sync status as plain text in a hidden file next to the layer, named
 * from the layer's name and the shared ProjectIdSalt. Paths come either from a layer path or from
 * a metadata file name under the offline layers directory. Every Get and Save passes through one
 * private reader and one private writer. Status None is stored as the absence of the file, and a
 * missing or unparsable file reads back as None.
 */
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using Galsanex.Model;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.Services;

public record ReferenceLayerSyncStateFile(ReferenceLayerSyncStatus LayerSyncStatus, string SyncStateFilePath)
{
    public const string Extension = ".sync";

    /// <summary>
    /// This value is part of every path computed here, so it must be set before any Get or Save; a
    /// null salt adds nothing between the dots.
    /// </summary>
    public static string? ProjectIdSalt { get; set; }

    public static async Task<ReferenceLayerSyncStateFile> Get(OfflineLayer layer)
    {
        var syncStateFilePath = GetSyncStateFilePath(layer);

        return await Get(syncStateFilePath);
    }

    public static async Task<ReferenceLayerSyncStateFile> Save(
        OfflineLayer layer,
        ReferenceLayerSyncStatus state)
        => await Save(layer.Path, state);

    public static async Task<ReferenceLayerSyncStateFile> Save(
        FilePath offlineLayerPath,
        ReferenceLayerSyncStatus state)
        => await Save(state, GetSyncStateFilePath(offlineLayerPath));

    public static FilePath GetSyncStateFilePath(OfflineLayer layer)
        => GetSyncStateFilePath(layer.Path);

    public static FilePath GetSyncStateFilePath(FilePath layerPath)
    {
        var filePath = layerPath;
        var basePath = Path.GetDirectoryName(filePath);
        var layerHiddenFolderName = "." + filePath.NameWithoutExtension;
        // For /maps/roads.gpkg with salt p1, the result is /maps/.roads.p1.sync.
        var syncPath = Path.Combine(basePath ?? string.Empty, layerHiddenFolderName + "." + ProjectIdSalt + Extension);

        return new FilePath(syncPath);
    }

    public static async Task<ReferenceLayerSyncStateFile> Get(
        ProjectReferenceLayerMetaData metaData,
        ILocations locations)
    {
        var syncStateFilePath = GetSyncStateFilePath(metaData, locations);

        return await Get(syncStateFilePath);
    }

    public static async Task Save(
        ProjectReferenceLayerMetaData metaData,
        ILocations locations,
        ReferenceLayerSyncStatus status)
    {
        var syncFilepath = GetSyncStateFilePath(metaData, locations);
        await Save(status, syncFilepath);
    }

    public async Task<ReferenceLayerSyncStateFile> Save(ReferenceLayerSyncStatus updatedStatus)
        => await Save(updatedStatus, SyncStateFilePath);

    /// <summary>
    /// Points at the file named in the metadata inside the offline layers directory, then applies
    /// the same naming rule as for a layer path.
    /// </summary>
    private static FilePath GetSyncStateFilePath(ProjectReferenceLayerMetaData metaData, ILocations locations)
    {
        var folderPath = new DirectoryPath(locations.OfflineLayersDirectory);
        var filePath = folderPath.CombineWithFilePath(metaData.FileName);
        return GetSyncStateFilePath(filePath);
    }

    private static async Task<ReferenceLayerSyncStateFile> Save(ReferenceLayerSyncStatus state, string syncFilepath)
    {
        var exists = File.Exists(syncFilepath);

        if (state == ReferenceLayerSyncStatus.None)
        {
            if (exists)
            {
                await DeleteSyncStateFileAsync(syncFilepath).ConfigureAwait(false);
            }

            return new ReferenceLayerSyncStateFile(state, syncFilepath);
        }

        // On Windows, creating a file over one marked Hidden fails. The old file is therefore
        // deleted before writing, and the Hidden attribute is set again afterwards.
        if (exists)
        {
            File.Delete(syncFilepath);
        }

        await File.WriteAllTextAsync(syncFilepath, state.ToString());
        File.SetAttributes(syncFilepath, FileAttributes.Hidden);

        return new ReferenceLayerSyncStateFile(state, syncFilepath);
    }

    private static async Task DeleteSyncStateFileAsync(string syncFilepath)
    {
        // Retries only on I/O and access errors, waiting 25, 50, 75 and 100 ms between the five
        // tries. A fifth failure, or any other exception, propagates to the caller.
        const int MaxAttempts = 5;

        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                File.Delete(syncFilepath);
                return;
            }
            catch (Exception ex) when (
                (ex is IOException || ex is UnauthorizedAccessException)
                && attempt < MaxAttempts)
            {
                await Task.Delay(25 * attempt).ConfigureAwait(false);
            }
        }
    }

    private static async Task<ReferenceLayerSyncStateFile> Get(FilePath syncFilepath)
    {
        if (syncFilepath.Exists)
        {
            var document = await File.ReadAllTextAsync(syncFilepath);
            // Parsing ignores case, and any content that is not a status falls through to None.
            if (Enum.TryParse(document, ignoreCase: true, out ReferenceLayerSyncStatus status))
            {
                return new ReferenceLayerSyncStateFile(status, syncFilepath);
            }
        }

        return new ReferenceLayerSyncStateFile(ReferenceLayerSyncStatus.None, syncFilepath);
    }
}
