/*
 * Finds attachments with no local copy, asks the user whether to fetch them, downloads each one
 * while a progress status is shown, and then reports the outcome. The method returns true to let
 * the export go on, and false only when some downloads failed and the user chooses not to
 * continue. Cancellation propagates to the caller, while other per-attachment errors are counted
 * rather than thrown.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.Data.Export;

/// <summary>
/// Downloads attachments that are missing locally so exports can include them.
/// </summary>
public static class ExportAttachmentDownloader
{
    public static async Task<bool> EnsureMissingAttachmentsDownloadedAsync(
        IAttachmentManager attachmentManager,
        ILogger logger,
        ProgressMessage progress,
        CancellationToken cancellationToken)
    {
        // With nothing missing, the method returns true at once and shows no prompt.
        var missing = await attachmentManager.FindAttachmentsWithoutLocalCopy(cancellationToken);
        if (missing.Count == 0)
        {
            return true;
        }

        // Only the Yes action's lambda sets this flag, so declining returns true and the export
        // proceeds without the attachments.
        bool shouldDownload = false;

        var prompt = await BlockingUserNotification.ShowWarning(
            string.Format(missing.Count == 1 ? StringResources.Export_MissingAttachmentMessage : StringResources.Export_MissingAttachmentsMessage, missing.Count),
            StringResources.Export_MissingAttachments,
            NotificationAction.ForAction(() => shouldDownload = true, StringResources.Yes, isDefaultAction: true),
            NotificationAction.NoOp(StringResources.No)
        );

        // Waits for the user's choice before the flag is read.
        await prompt;

        if (!shouldDownload)
        {
            return true;
        }

        int failedCount = 0;
        // Saved so the finally block restores the earlier status even when cancellation ends the
        // loop early.
        var originalStatus = progress.Status;
        progress.Status = StringResources.Export_DownloadingAttachments;

        try
        {
            foreach (var (trait, order) in missing)
            {
                try
                {
                    await attachmentManager.Get(trait, order, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "Failed to download attachment");
                    failedCount++;
                }
            }
        }
        finally
        {
            progress.Status = originalStatus;
        }

        // A cancellation that arrives after the last download still stops here, before any message
        // is shown.
        cancellationToken.ThrowIfCancellationRequested();

        if (failedCount == 0)
        {
            await ToastNotification.ShowSuccess(StringResources.Export_AllAttachmentsDownloaded);
            return true;
        }

        // Yes is a no-op that leaves this true; No, marked as the default action, sets it false
        // and makes the method return false.
        bool proceed = true;

        var failurePrompt = await BlockingUserNotification.ShowWarning(
            string.Format(failedCount == 1 ? StringResources.Export_FailedToDownloadAttachment : StringResources.Export_FailedToDownloadAttachments, failedCount),
            StringResources.Export_IncompleteData,
            NotificationAction.NoOp(StringResources.Yes),
            NotificationAction.ForAction(() => proceed = false, StringResources.No, isDefaultAction: true)
        );

        await failurePrompt;

        return proceed;
    }
}
