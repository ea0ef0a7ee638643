using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using Galsanex.Storage;
using Microsoft.Extensions.Logging;
using Galsanex.Storage.Model;
using Galsanex.Properties;
using Galsanex.Services.Georeferencing;
using DorneBex.DataSync.Georeferencing;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Mvvm.Core.Notification;
using SkiaSharp;
using Galsanex.Services.Georeferencing;
using DorneBex.DataSync.Georeferencing;

namespace Galsanex.Services;

/// <summary>
/// Members the other pieces of the reference layer manager call: settings lookups, upload limits,
/// prompts and file helpers.
/// </summary>
public partial class ReferenceLayerManager
{
    /// <summary>
    /// True when the uploaded reference layers exceed the upload limit of the project's general setting.
    /// </summary>
    public bool BlobStorageLimitExceeded { get; private set; }

    /// <summary>
    /// The stored reference layer settings, read straight from storage (callers may hold the cache lock).
    /// </summary>
    private async Task<IReadOnlyList<ProjectReferenceLayerMetaData>> GetReferenceLayerProjectSettings()
    {
        var settings = await ProjectStorage.GetSettings("reference-layers");
        return settings
            .Where(setting => setting.SecondaryKey != null && setting.Type == SettingType.Local)
            .Select(setting => setting.GetValue<ProjectReferenceLayerMetaData>())
            .ToList();
    }

    /// <summary>
    /// One name per line, e.g. "a.tif" and "b.tif" become "\n - a.tif\n - b.tif".
    /// </summary>
    private static string DescribeNames(IEnumerable<string> names) =>
        string.Concat(names.Select(name => $"{Environment.NewLine} - {name}"));

    /// <summary>
    /// Asks before a large file or a project package is downloaded; false when the user declines.
    /// </summary>
    private async Task<bool> PromptToDownloadLargeFile(LayerWeight weight, ProjectReferenceLayerMetaData metaData,
        CancellationTokenSource tokenSource, IProgress<long> progressHandler)
    {
        _logger.LogDebug("Asking before downloading {FileName} ({Weight})", metaData.FileName, weight);
        var accepted = await UserNotification.ShowAcknowledge(
            string.Format(StringResources.ReferenceLayer_FilesAvailableToDownload, DescribeNames(new[] { metaData.FileName })),
            StringResources.ReferenceLayer_Available);
        if (accepted && !tokenSource.IsCancellationRequested)
        {
            progressHandler.Report(0);
        }

        return accepted;
    }

    /// <summary>
    /// Uploads the image as it is, as an image overlay.
    /// </summary>
    private Task UploadKeepingOriginalImage(OfflineLayer offlineLayer, ReferenceLayerMenuItem menuItem, IProgress<long>? progressHandler,
        CancellationToken cancellationToken) =>
        Upload(offlineLayer, menuItem, progressHandler, DeviceId, cancellationToken, required: false);

    /// <summary>
    /// Writes the image layer as a geospatial PDF beside it, placed on the layer's extent. Null when
    /// the extent is unknown or the image can't be decoded.
    /// </summary>
    private async Task<OfflineLayer?> ConvertImageToGeoreferencedPdf(OfflineLayer offlineLayer)
    {
        var extent = offlineLayer.MetaData?.Extent ?? await ReadGeoExtentFromFile(offlineLayer);
        if (extent == null)
        {
            _logger.LogWarning("{FileName} has no geographic extent to convert", offlineLayer.FileName);
            return null;
        }

        var pdf = offlineLayer.Path.WithExtension(".pdf");
        if (!await Pdf.GeoPdfWriter.WriteImageAsync(offlineLayer.Path, extent, pdf))
        {
            _logger.LogWarning("{FileName} could not be decoded for conversion", offlineLayer.FileName);
            return null;
        }

        return new OfflineLayer(pdf.Name, pdf, OfflineType.Unknown);
    }

    private Task UpdateUIOnMainThread(Action action) => App.InvokeOnUIAsync(action);

    /// <summary>
    /// Total size of the files in the directory and its subdirectories.
    /// </summary>
    private static Task<long> AggregateDirectoryToTotalStorageSizeInBytes(string? directory) =>
        Task.Run(() => directory != null && Directory.Exists(directory)
            ? new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
            : 0L);

    /// <summary>
    /// Closes the uploaded stream; the stored layers (and so the used upload space) are read again
    /// on the next request.
    /// </summary>
    private async Task DisposeAndSetCacheRecalculationForBlobStorageLimits(Stream stream)
    {
        await stream.DisposeAsync();
        _cacheRequiresInvalidation = true;
    }

    private static bool IsPdf(FilePath file) => file.HasExtension("pdf");

    /// <summary>
    /// Each conversion error on its own lines, with the platform's line breaks.
    /// </summary>
    private static string FixLineBreaks(string text) =>
        text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);

    /// <summary>
    /// Removes the directory and its contents; true when it is gone afterwards.
    /// </summary>
    private bool TryDeleteDirectory(string? directory)
    {
        if (directory == null || !Directory.Exists(directory))
        {
            return true;
        }

        try
        {
            Directory.Delete(directory, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Failed to delete directory {Directory}", directory);
            return false;
        }
    }

    /// <summary>
    /// Removes the temporary files the georeferencing of an import left behind.
    /// </summary>
    private void CleanUpImportTempDirectories(GeoreferencedImport? import)
    {
        foreach (var directory in import?.TemporaryDirectoriesToCleanup ?? Array.Empty<string>())
        {
            TryDeleteDirectory(directory);
        }
    }

    /// <summary>
    /// A rendered PDF page has a transparent background; it is laid on white so the map shows the
    /// page as printed.
    /// </summary>
    private static void PostProcessRasterizedPng(FilePath png)
    {
        using var page = SKBitmap.Decode((string)png);
        using var flattened = new SKBitmap(page.Width, page.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(flattened))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(page, 0, 0);
        }

        using var data = flattened.Encode(SKEncodedImageFormat.Png, 100);
        using var output = File.Create((string)png);
        data.SaveTo(output);
    }

    /// <summary>
    /// None when no layer has the file's name; otherwise the user's choice between overwriting,
    /// keeping both and cancelling.
    /// </summary>
    private async Task<ImportCollisionChoice> ResolveLayerCollisionAsync(FilePath importFile)
    {
        if (!MapLayerService.OfflineLayers.Items.Any(layer => layer.Path.NameWithoutExtension == importFile.NameWithoutExtension))
        {
            return ImportCollisionChoice.None;
        }

        var choice = ImportCollisionChoice.Cancel;
        var notification = await BlockingUserNotification.ShowWarning(
            string.Format(StringResources.ReferenceLayer_FileAlreadyExists, importFile.Name),
            StringResources.ReferenceLayer_FileAlreadyExistsTitle,
            NotificationAction.ForAction(() => choice = ImportCollisionChoice.Overwrite, StringResources.Overwrite, true),
            NotificationAction.ForAction(() => choice = ImportCollisionChoice.KeepBoth, StringResources.KeepBoth, true),
            NotificationAction.ForAction(() => choice = ImportCollisionChoice.Cancel, StringResources.Cancel, true));
        await notification;
        return choice;
    }

    /// <summary>
    /// An image that carries its own georeferencing is imported as it is; otherwise the user places
    /// ground control points. Null when the image can't be read or the user cancels.
    /// </summary>
    private async Task<GeoreferencedImport?> EnsureImageIsGeoreferencedAsync(FilePath imageFile, ISelectableLayerMapViewModel map)
    {
        GeoImageMetaData metaData;
        await using (var stream = new FileStream((string)imageFile, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            metaData = await GeoImageMetaDataReader.TryRead(stream, SpatialReferenceServices, _logger);
        }

        if (metaData.BoundingBox != null)
        {
            return new GeoreferencedImport(imageFile, Array.Empty<GroundControlPoint>(), CoverageExtent: metaData.BoundingBox);
        }

        if (metaData.ImageSize.IsEmpty)
        {
            await ToastNotification.ShowError(StringResources.GcpUnableToReadImage);
            return null;
        }

        if (!await ToastNotification.ShowConfirmation(
                string.Format(StringResources.GcpImageNotGeoreferencedMessageFormat, imageFile.Name),
                StringResources.GcpImageNotGeoreferencedTitle))
        {
            return null;
        }

        return await TryGeoreferenceImageAsync(imageFile, metaData, map, null);
    }

    /// <summary>
    /// Keeps the ground control points and covered area of a georeferenced import in the layer's
    /// setting, so the georeference can be edited later.
    /// </summary>
    private async Task PersistGeoreferencingMetaDataAsync(OfflineLayer offlineLayer, GeoreferencedImport? import)
    {
        if (import == null || import.Gcps.Count == 0)
        {
            return;
        }

        var metaData = (await GetReferenceLayerProjectSettings()).FirstOrDefault(setting => setting.FileName == offlineLayer.FileName)
                       ?? new ProjectReferenceLayerMetaData(null, offlineLayer.FileName, offlineLayer.FileSizeInBytes, await offlineLayer.GetFileHash());
        await UpdateReferenceLayerSetting(metaData, setting => setting with
        {
            ImageMetaData = (setting.ImageMetaData ?? new ImageLayerMetaData()) with { GeoreferencingGcps = import.Gcps },
            Extent = import.CoverageExtent ?? setting.Extent
        });
        _cacheRequiresInvalidation = true;
        await offlineLayer.LoadMetaData(this);
    }

    /// <summary>
    /// The project's uploaded layers that are not on this device.
    /// </summary>
    private async Task<IReadOnlyList<ProjectReferenceLayerMetaData>> OfflineLayers() =>
        (await GetReferenceLayerProjectSettings())
        .Where(setting => setting.BlobKey != null && !MapLayerService.OfflineLayers.Lookup(setting.FileName).HasValue)
        .ToList();

    /// <summary>
    /// Starts the download of a layer; the source cancels it.
    /// </summary>
    private (Task copy, CancellationTokenSource cancellation) SetFileLayerDownload(ProjectReferenceLayerMetaData metaData)
    {
        var cancellation = new CancellationTokenSource();
        return (Download(metaData, null, cancellation, null), cancellation);
    }

    // Declared beside UploadAsync in ReferenceLayerManager.UploadAsync.cs, which is left out.
    private enum ImportCollisionChoice
    {
        None,
        Overwrite,
        KeepBoth,
        Cancel
    }
}

/// <summary>
/// Sizes and the app version the reference layer checks use.
/// </summary>
internal static class Consts
{
    public const int OneMegabyte = 1024 * 1024;

    public const long FiveHundredfiftyMegabytes = 550L * OneMegabyte;

    public static Version AppVersion { get; } = typeof(Consts).Assembly.GetName().Version ?? new Version(0, 0);
}
