/*
 * Finds reference layers whose files are on the device but which need the user's attention, and
 * raises notices about them; it also asks the user to confirm deleting a local layer file.
 * DownloadReferenceLayers reads each layer's metadata and sync state and compares the files
 * against the loaded offline layers by hash. Mismatched layers are grouped into one notice, and
 * each required layer gets its own notice. After each notice,
 * DisableNotificationForReferenceLayerSettings is called for the layers it named. DeleteLocalLayer
 * only shows a confirmation, and the file is removed by DeleteLocalReferenceFile through the
 * notice's action.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Georeferencing;
using DorneBex.DataSync.IO;
using Galsanex.Services;
using DorneBex.Gis;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map; using Galsanex;
using File = System.IO.File;

namespace Galsanex.Services;

public partial class ReferenceLayerManager : IReferenceLayerManager, IDisposable
{
    public async Task DownloadReferenceLayers(ISelectableLayerMapViewModel selectableLayerMapViewModel)
    {
        // Only layers whose file exists under the offline layers directory, matched by the
        // metadata file name, are considered by the rest of this method.
        IReadOnlyList<(ProjectReferenceLayerMetaData MetaData, ReferenceLayerSyncStateFile SyncStateFile)> referenceLayersOnDevice = (await GetReferenceLayerMetaDataWithSyncStatus())
            .Where(x => File.Exists(Path.Combine(_locations.OfflineLayersDirectory, x.MetaData.FileName)))
            .ToList();

        // Collects layers for which no loaded offline layer with the same file name was found
        // matching the project hash.
        List<(ProjectReferenceLayerMetaData MetaData, ReferenceLayerSyncStateFile AsSyncStateFile)> referenceLayersWithChangesFromProject = [];

        foreach ((ProjectReferenceLayerMetaData metaData, ReferenceLayerSyncStateFile syncStateFile) in referenceLayersOnDevice)
        {
            // Required layers, layers whose status is already Download, and layers without a
            // BlobKey are left out of the grouped notice; the required ones are handled further
            // down.
            if (metaData.Required || syncStateFile.LayerSyncStatus == ReferenceLayerSyncStatus.Download || metaData.BlobKey == null)
            {
                continue;
            }

            // Starts false, so a layer with no loaded offline layer of the same name ends up in
            // the list.
            bool hasChangesFromProject = false;
            foreach (OfflineLayer offlineLayer in MapLayerService.OfflineLayers.Items)
            {
                // Several offline layers can share a file name, so each is checked until one
                // settles the question.
                if (offlineLayer.Path.Name != metaData.FileName)
                {
                    continue;
                }

                // Don't use a using statement here. This will make syncing impossible.
                if (IsOpenForWritingElsewhere(offlineLayer))
                {
                    // A file open for writing elsewhere is not hashed and counts as matching, so
                    // it is not listed.
                    hasChangesFromProject = true;

                    // this file is in use elsewhere, we can't perform any operations on it (other than read-only operations)
                    break;
                }

                try
                {
                    string localFileHash = await offlineLayer.GetFileHash();
                    // The flag is true when the hashes are equal. For example, a project hash of
                    // "abc" and a local hash of "abc" stops the search and the layer is not
                    // listed, while a local hash of "abd" moves on to the next offline layer with
                    // the same name.
                    hasChangesFromProject = localFileHash == metaData.Hash;
                }
                catch (FileConnectionAccessException e)
                {
                    _logger.LogWarning(e, "Could not hash reference layer '{FileName}'; it is in use", 
                        offlineLayer.FileName);
                    // A file that can't be hashed is treated like one in use, so the layer is not
                    // listed and the method goes on.
                    hasChangesFromProject = true;
                }

                if (!hasChangesFromProject)
                {
                    // we need to check any other offline layers with the same file name
                    continue;
                }

                break;
            }

            // Reached with false only when no offline layer matched or none had this file name.
            if (!hasChangesFromProject)
            {
                referenceLayersWithChangesFromProject.Add((metaData, syncStateFile));   
            }
        }

        // All listed layers share one notice, with each file name on its own line after a " - "
        // prefix.
        if (referenceLayersWithChangesFromProject.Count > 0)
        {
            UserNotification notification = await UserNotification.Show(
                string.Format(
                    StringResources.ReferenceLayer_FilesAvailableToDownload, 
                    $"{Environment.NewLine} - {string.Join($"{Environment.NewLine} - ", referenceLayersWithChangesFromProject.Select(x => x.MetaData.FileName))}"),
                StringResources.ReferenceLayer_Available,
                NotificationSeverity.Info,
                NotificationPriority.Normal,
                actions: [
                    NotificationAction.ForAction(
                        async () => await ShowManageReferenceLayersMessage(selectableLayerMapViewModel), 
                        StringResources.ReferenceLayer_ViewLayerFiles, true
                    ),
                    NotificationAction.NoOp(StringResources.Close)
                ]);

            // disable notification for all layers even if they swipe it away; they can't do anything about it anyway
            await DisableNotificationForReferenceLayerSettings(referenceLayersWithChangesFromProject);
        }

        // reassess missing required layers in case any were discovered
        IEnumerable<(ProjectReferenceLayerMetaData MetaData, ReferenceLayerSyncStateFile SyncStateFile)> missingRequiredLayers = referenceLayersOnDevice
            .Where(x => x.MetaData.Required && x.SyncStateFile.LayerSyncStatus != ReferenceLayerSyncStatus.Download && x.MetaData.BlobKey != null);

        // This set holds only required layers, which the loop above skips, so each of them gets
        // its own notice.
        foreach ((ProjectReferenceLayerMetaData metaData, ReferenceLayerSyncStateFile syncStateFile) in missingRequiredLayers)
        {
            // Each remaining required layer gets its own notice naming its file, using the
            // incomplete download text.
            string message = string.Format(StringResources.ReferenceLayer_IncompleteDownload, metaData.FileName);
            string title = StringResources.ReferenceLayer_IncompleteDownloaded;

            UserNotification notification = await UserNotification.Show(
                message,
                title,
                NotificationSeverity.Info,
                NotificationPriority.Normal,
                actions:
                [
                    NotificationAction.ForAction(() => ShowManageReferenceLayersMessage(selectableLayerMapViewModel),
                        StringResources.ReferenceLayer_ViewLayerFiles, true),
                    NotificationAction.NoOp(StringResources.Close)
                ]);

            // Called once per required layer, right after that layer's notice.
            await DisableNotificationForReferenceLayerSettings([(metaData, syncStateFile)]);
        }

        // some of these may be for files that don't exist in our list of things to download, e.g. if you enabled a file
        // but linked one with the same project file name.
        IEnumerable<(ProjectReferenceLayerMetaData MetaData, ReferenceLayerSyncStateFile SyncStateFile)> missingRequiredLayersWithoutLocalFiles = referenceLayersOnDevice
            .Where(x => !File.Exists(Path.Combine(_locations.OfflineLayersDirectory, x.MetaData.FileName)) && !x.MetaData.Required && x.SyncStateFile.LayerSyncStatus != ReferenceLayerSyncStatus.Download && x.MetaData.BlobKey != null);

        foreach ((ProjectReferenceLayerMetaData metaData, ReferenceLayerSyncStateFile syncStateFile) in missingRequiredLayersWithoutLocalFiles)
        {
            // These notices use the incomplete upload text and title instead of the download ones.
            string message = string.Format(StringResources.ReferenceLayer_IncompleteUpload, metaData.FileName);
            string title = StringResources.ReferenceLayer_IncompleteUploadTitle;

            UserNotification notification = await UserNotification.Show(
                message,
                title,
                NotificationSeverity.Info,
                NotificationPriority.Normal,
                actions:
                [
                    NotificationAction.ForAction(() => ShowManageReferenceLayersMessage(selectableLayerMapViewModel),
                        StringResources.ReferenceLayer_ViewLayerFiles, true),
                    NotificationAction.NoOp(StringResources.Close)
                ]);

            // As with the required layers, notices are disabled for one layer at a time.
            await DisableNotificationForReferenceLayerSettings([(metaData, syncStateFile)]);
        }
    }

    /// <summary>
    /// Either layer argument may be null. A null offlineLayer means there is no local file to
    /// delete.
    /// </summary>
    public async Task DeleteLocalLayer(OfflineLayer? offlineLayer, ReferenceLayerMenuItem menuItem, ProjectReferenceLayerMetaData? metaData)
    {
        if (offlineLayer == null)
        {
            _logger.LogWarning("Local offline layer was already deleted");

            // With no local layer, the stored setting is removed only when the metadata has no
            // BlobKey. A layer that has a BlobKey keeps its setting.
            if (metaData != null && metaData.BlobKey == null)
            {
                await DeleteReferenceLayerSetting(metaData.FileName);
            }

            return;
        }

        // The ?? binds tighter than ?:, so null metadata counts as not required and adds no
        // warning.
        string requiredWarning = metaData?.Required ?? false ? StringResources.ReferenceLayer_RequiredWarning : string.Empty;

        string message = string.Format(StringResources.ReferenceLayer_DeleteFromDevice, offlineLayer.FileName, requiredWarning);
        // For a required layer, the confirm button's text says the layer will also stop being
        // required.
        string notificationActionTitle = metaData?.Required ?? false ? StringResources.ReferenceLayer_YesDeleteAndDontRequire : StringResources.ReferenceLayer_YesDeleteLocalFile;

        // Nothing is deleted here. DeleteLocalReferenceFile runs only if the user picks the first
        // action, and the cancel action is a no-op.
        UserNotification removeFromProjectNotification = 
            await UserNotification.Show(message, StringResources.ConfirmDelete,
                NotificationSeverity.Critical, NotificationPriority.Normal,
                actions:
                [
                    NotificationAction.ForAction(async () => { await DeleteLocalReferenceFile(offlineLayer, menuItem, metaData); }, notificationActionTitle, true),
                    NotificationAction.NoOp(StringResources.Cancel)
                ]);
    }
}
