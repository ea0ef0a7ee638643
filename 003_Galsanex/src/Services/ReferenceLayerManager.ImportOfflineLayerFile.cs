/*
 * Imports a picked file as an offline map layer. It first settles name collisions for PDFs and
 * images, then georeferences them, then either imports the file as it is or converts a vector
 * layer to vector tiles. After a successful import it looks up cloud metadata by file name. It
 * then offers to replace an already uploaded copy, warns that the layer is over the upload limits,
 * or offers to upload it. When the layer service reports that the name already exists, a warning
 * offers Overwrite and Keep Both actions that call this method again with the georeferencing
 * already computed, so the temporary directories are kept until one of those actions or Cancel
 * runs. Most failures end in a user notification and a false result rather than an exception.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Gis; using Galsanex.ViewModel;
using DorneBex.DataSync.Abstractions;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.WebApi.Shared;
using Microsoft.Datasync.Client;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using NetTopologySuite.Geometries;
using SkiaSharp;
using SQLite;
using Galsanex.ViewModel.Map; using Galsanex;
using ProgressMessage = DorneBex.Mvvm.ViewModel.ProgressMessage;
using AlreadyExistsException = Galsanex.AlreadyExistsException;
using Galsanex.Properties;

namespace Galsanex.Services;

public partial class ReferenceLayerManager : IReferenceLayerManager, IDisposable
{
    /// <summary>
    /// Returns true only when a layer was imported. The overwrite and autoRename flags are passed
    /// to the layer service, and precomputedImport lets a retry skip georeferencing an image a
    /// second time.
    /// </summary>
    public async Task<bool> ImportOfflineLayerFile(FilePath importFile, ISelectableLayerMapViewModel map, bool overwrite = false,
        bool autoRename = false, GeoreferencedImport? precomputedImport = null)
    {
        bool imported = false;
        GeoreferencedImport? georeferencedImport = null;
        // This stays false except when the collision warning is shown, because that warning's
        // actions still need the georeferenced temporary files.
        bool keepTempDirectories = false;
        try
        {
            // The collision question is asked up front only for PDFs and images, and only when no
            // choice was passed and no import was precomputed. Retries from the collision warning
            // set overwrite or autoRename, so they skip this prompt.
            if (!overwrite && !autoRename && precomputedImport == null
                && (IsPdf(importFile) || FilePickerFilter.GeoImage.MatchesExtension((string)importFile)))
            {
                ImportCollisionChoice action = await ResolveLayerCollisionAsync(importFile);
                switch (action)
                {
                    case ImportCollisionChoice.Cancel:
                        return false;
                    case ImportCollisionChoice.Overwrite:
                        overwrite = true;
                        break;
                    case ImportCollisionChoice.KeepBoth:
                        autoRename = true;
                        break;
                }
            }


            if (IsPdf(importFile))
            {
                // A null result ends the import with false. Otherwise the produced georeferenced
                // file replaces the picked file. This branch ignores precomputedImport, so a PDF
                // is always georeferenced again.
                if ((georeferencedImport = await ImportPdfWithGcpsAsync(importFile, map)) == null)
                    return false;

                importFile = georeferencedImport.FileToImport!;
            }
            // Ensure image is georeferenced.
            else if (FilePickerFilter.GeoImage.MatchesExtension((string)importFile))
            {
                // A precomputed import from a retry is reused here, so the user is not asked to
                // georeference the same image twice.
                georeferencedImport = precomputedImport ?? await EnsureImageIsGeoreferencedAsync(importFile, map);
                if (georeferencedImport == null)
                    return false;

                importFile = georeferencedImport.FileToImport!;
            }

            var progressMessage = await ProgressMessage.ShowAsync(
                StringResources.ReferenceLayer_CopyingMap, progress: null, 
                useProgressDialog: true, cancellationTokenSource: null);

            OfflineLayer? offlineLayer = null;
            try
            {
                try
                {
                    // Vector tile files and images are copied as they are and their georeferencing
                    // metadata is saved. Any other file goes through conversion.
                    if (GalsanexFilePickerFilters.MapBoxVectorTile.MatchesExtension((string)importFile)
                        || FilePickerFilter.GeoImage.MatchesExtension((string)importFile))
                    {
                        await using Stream fileStream = new FileStream((string)importFile, FileMode.Open, FileAccess.Read);
                        offlineLayer = await MapLayerService.ImportOfflineLayer((string)importFile, fileStream, autoRename, overwrite)
                            .ConfigureAwait(false);

                        // For vector tile files georeferencedImport is null here.
                        await PersistGeoreferencingMetaDataAsync(offlineLayer, georeferencedImport);
                        imported = true;
                    }
                    else
                    {
                        offlineLayer = await MapLayerService.ConvertVectorLayerToVectorTileThenImport((string)importFile, autoRename, overwrite, progressMessage);
                        // No layer when the conversion was refused (the service has told the user why).
                        imported = offlineLayer is not null;
                        // Returning here still runs both finally blocks, so a converted layer also
                        // reaches the upload prompt.
                        return imported;
                    }
                }
                catch (AlreadyExistsException aex)
                {
                    // The warning's actions pass georeferencedImport back into this method, so the
                    // outer finally must not delete its files.
                    keepTempDirectories = true;
                    _logger.LogWarning(aex, aex.Message);
                    await progressMessage.Hide();

                    // ShowWarning returns a task whose result is another task. Both are awaited
                    // before the handler finishes.
                    await await BlockingUserNotification.ShowWarning(
                        string.Format(StringResources.ReferenceLayer_FileAlreadyExists, importFile.Name),
                        StringResources.ReferenceLayer_FileAlreadyExistsTitle,
                        NotificationAction.ForAction(
                                action: () => ImportOfflineLayerFile(importFile, map, overwrite: true, precomputedImport: georeferencedImport),
                                message: StringResources.Overwrite,
                                autoDismiss: true),
                        NotificationAction.ForAction(
                                action: () => ImportOfflineLayerFile(importFile, map, autoRename: true, precomputedImport: georeferencedImport),
                                message: StringResources.KeepBoth,
                                autoDismiss: true),
                    NotificationAction.ForAction(action: () => CleanUpImportTempDirectories(georeferencedImport),
                                message: StringResources.Cancel,
                                autoDismiss: true));
                }
                catch (VectorTileConversionException ex)
                {
                    await BlockingUserNotification.ShowError(
                        StringResources.ReferenceLayer_ConversionErrors + Environment.NewLine +
                        string.Join(Environment.NewLine, ex.Errors.Distinct().Select(FixLineBreaks)),
                        StringResources.ReferenceLayer_FileConversionFailed);
                }
                catch (NotSupportedMbTileImageFormatException nsmife)
                {
                    await ToastNotification.ShowError(StringResources.ReferenceLayer_TileFormatNotSupported);
                }
                catch (NotSupportedException)
                {
                    await ToastNotification.ShowError(StringResources.UnsupportedOfflineLayerFile);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to import offline map layer");
                    await ToastNotification.ShowError($"{StringResources.ReferenceLayer_ImportUnsuccessful}{ex.Message}");
                }
            }
            finally
            {
                // The progress message is hidden again even when the collision handler has already
                // hidden it.
                await progressMessage.Hide();

                if (imported)
                {
                    var cancellationTokenSource = new CancellationTokenSource();
                    try
                    {
                        var metaData = await GetReferenceLayerMetaData();
                        // The lookup uses the name of importFile, which after georeferencing is
                        // the produced file and not the one the user picked.
                        var existingMetaData = metaData.FirstOrDefault(layer => layer.FileName == importFile.Name);

                        // Only an overwrite of a layer that already has an upload time asks to
                        // replace the cloud copy. Every other import is first checked against the
                        // size and name limits before the upload offer.
                        if (overwrite && existingMetaData is not null && existingMetaData.UploadedAt.HasValue)
                        {
                            await PromptCloudOverwriteWithNewFile(existingMetaData, offlineLayer!, null,
                                cancellationTokenSource.Token, null);
                        }
                        else
                        {
                            string? error = null;
                            if (!ValidationHelper.ReferenceLayerWithinLimits(offlineLayer!.FileSizeInBytes, offlineLayer.FileName, ref error))
                            {
                                _logger.LogInformation("File failed validation for upload with error {Error}", error);
                                await ShowToastOnUI(new ToastNotification(
                                    offlineLayer.FileName + " was imported but can't be uploaded to the cloud. " + error,
                                    null, NotificationSeverity.Warning, null, null, NotificationPriority.High));
                            }
                            else
                            {
                                await PromptToUpload(null, offlineLayer, null, cancellationTokenSource.Token, null);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Upload failures are swallowed, so imported stays true. The token source
                        // is cancelled and disposed only on this failure path.
                        cancellationTokenSource.Cancel();
                        cancellationTokenSource.Dispose();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await ToastNotification.ShowError($"{StringResources.ReferenceLayer_FailedToImportLayer}{ex.Message}");
        }
        finally
        {
            // Cleanup runs on every exit, including the early returns, unless the collision
            // warning has taken over the temporary files.
            if (!keepTempDirectories)
                CleanUpImportTempDirectories(georeferencedImport);
        }

        return imported;
    }
}
