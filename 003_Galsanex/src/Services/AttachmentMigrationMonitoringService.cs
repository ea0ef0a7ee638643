/*
 * Watches a project's attachment migration by polling the cloud project manager every 500 ms,
 * showing a banner with copied/total progress until the migration reports Completed or the user
 * dismisses the banner. On completion it dismisses the banner and shows a success or warning
 * toast, depending on whether every attachment was copied. It then stores the storage info with
 * IsMigratingAttachments cleared. A migration that is already complete returns at once, with no
 * banner.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Mvvm.Core.Notification;
namespace Galsanex.Services;

public class AttachmentMigrationMonitoringService : IAttachmentMigrationMonitoringService
{
    private readonly ICloudProjectManager _cloudProjectManager;
    private readonly IProjectRegistry _projectRegistry;

    public AttachmentMigrationMonitoringService(ICloudProjectManager cloudProjectManager, IProjectRegistry projectRegistry)
    {
        _cloudProjectManager = cloudProjectManager;
        _projectRegistry = projectRegistry;
    }

    public async Task PollForMigrationUpdates(LocalStorageInfo storageInfo)
    {
        Func<Task<AttachmentMigrationEntity?>> getEntity = async () =>
            await _cloudProjectManager.CheckMigrationStatus(storageInfo.ProjectId);
        var entity = await getEntity();
        if (entity is not null && entity.Status == AttachmentMigrationStatus.Completed)
        {
            return;
        }
        // The dismiss action clears this flag, so closing the banner ends polling at the next loop
        // check without updating the registry.
        var showBanner = true;
        var banner = await BannerNotification.Show("Attachment migration is starting...",
            NotificationAction.ForAction(() => showBanner = false, "dismiss", true));
        while (showBanner)
        {
            await Task.Delay(500);
            entity = await getEntity();
            if (entity is not null && entity.Status == AttachmentMigrationStatus.Completed)
            {
                showBanner = false;
                banner.Dismiss();
                if (entity.CopiedAttachments != entity.TotalAttachments)
                {
                    // For example, 10 total and 7 copied reports 3 failed attachments.
                    var numberMigrated = entity.TotalAttachments!.Value - entity.CopiedAttachments!.Value;
                    await ToastNotification.ShowWarning(
                        $"Attachment migration completed. Failed to migrate {numberMigrated} attachment{(numberMigrated > 1 ? "s" : "")} out of {entity.TotalAttachments}");
                }
                else
                {
                    await ToastNotification.ShowSuccess($"Succesfully migrated {entity.TotalAttachments} attachment{(entity.TotalAttachments > 1 ? "s" : "")}");
                }
                await _projectRegistry.AddOrReplaceStorageInfo(storageInfo with { IsMigratingAttachments = false }, true);
                break;
            }

            // A null entity or a missing total leaves the banner text unchanged while polling
            // continues.
            if (entity?.TotalAttachments is not null)
            {
                banner.Update($"Attachment Migration Progress {entity.CopiedAttachments}/{entity.TotalAttachments}", banner.Caption);
            }
        }
    }
}
