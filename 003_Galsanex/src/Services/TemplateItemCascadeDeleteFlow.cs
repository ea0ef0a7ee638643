using System;
using System.Globalization;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.Services;

/// <summary>
/// Shared preview + confirm flow for cascading master template-item deletes to consumer projects.
/// </summary>
public static class TemplateItemCascadeDeleteFlow
{
    /// <summary>
    /// Outcome of the cascade delete flow.
    /// </summary>
    public enum CascadeFlowOutcome
    {
        /// <summary>Not a master project or no project id; caller should perform normal local delete.</summary>
        HandledLocally,

        /// <summary>Cascade delete to consumer adapters was applied.</summary>
        CascadeApplied,

        /// <summary>User dismissed the confirmation dialog.</summary>
        UserCancelled,

        /// <summary>Not signed in or offline; caller should not perform a local-only delete.</summary>
        Offline,

        /// <summary>Preview or cascade request failed.</summary>
        Failed
    }

    /// <summary>
    /// Runs the preview, confirmation, and cascade delete flow for the specified template item.
    /// </summary>
    /// <param name="itemType">Type of master template item being deleted.</param>
    /// <param name="itemDtoId">Id of the relevant item being deleted.</param>
    /// <param name="logger">Optional logger for failure diagnostics.</param>
    /// <returns>Outcome describing how the caller should proceed.</returns>
    public static Task<CascadeFlowOutcome> TryRunAsync(
        TemplateItemType itemType,
        string itemDtoId,
        ILogger? logger = null)
    {
        // With no Mvvm container or project manager, storage info is null and the overload returns
        // HandledLocally.
        var activeStorageInfo = System.Mvvm.Current?.Ioc?.Get<IProjectManager>()?.ActiveStorageInfo;
        return TryRunAsync(activeStorageInfo, itemType, itemDtoId, logger);
    }

    /// <summary>
    /// Runs the preview, confirmation, and cascade delete flow for the specified template item.
    /// </summary>
    /// <param name="storageInfo">Target project to delete the source item from</param>
    /// <param name="itemType">Type of master template item being deleted.</param>
    /// <param name="itemDtoId">Id of the relevant item being deleted.</param>
    /// <param name="logger">Optional logger for failure diagnostics.</param>
    /// <returns>Outcome describing how the caller should proceed.</returns>
    public static async Task<CascadeFlowOutcome> TryRunAsync(
        Galsanex.Storage.LocalStorageInfo? storageInfo,
        TemplateItemType itemType,
        string itemDtoId,
        ILogger? logger = null)
    {
        // Is this the correct type of storage, and whoes in charge?
        if (storageInfo is null
            || !storageInfo.IsMasterTemplate
            || string.IsNullOrEmpty(storageInfo.ProjectId))
        {
            // Non-master projects, and masters without a cloud project id, have no consumers to
            // cascade to.
            return CascadeFlowOutcome.HandledLocally;
        }

        // We can't preview impact if the user is offline
        var accountManager = System.Mvvm.Current?.Ioc?.Get<Galsanex.Subscription.IAccountManager>();
        // A missing account manager or account counts as offline, so the user gets the same
        // warning and the caller must not delete locally.
        if (accountManager is null
            || accountManager.ActiveAccount is null
            || !await accountManager.IsOnline().ConfigureAwait(false))
        {
            await BlockingUserNotification.ShowWarning(
                StringResources.TemplateCascade_OfflineMessage,
                StringResources.TemplateCascade_OfflineTitle).ConfigureAwait(false);
            return CascadeFlowOutcome.Offline;
        }

        // Confirm if we should fan out the change
        var cloudProjectManager = System.Mvvm.Current?.Ioc?.Get<ICloudProjectManager>();
        // Reached only after the online check passes, so a missing registration is logged without
        // a user warning.
        if (cloudProjectManager is null)
        {
            logger?.LogError("ICloudProjectManager not registered; cannot run template cascade delete flow.");
            return CascadeFlowOutcome.Failed;
        }

        // The same request is sent to both the preview and the cascade, so the confirmed counts
        // describe exactly the item being deleted.
        var request = new TemplateDeleteRequest(
            storageInfo.ProjectId,
            itemType,
            itemDtoId);

        TemplateDeleteImpact impact;
        try
        {
            // Any exception, including network failure, stops the flow before the user is asked
            // anything.
            impact = await cloudProjectManager
                .PreviewTemplateItemDelete(request)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Failed to preview template item delete.");
            await BlockingUserNotification.ShowWarning(
                StringResources.TemplateCascade_PreviewFailedMessage,
                StringResources.TemplateDesigner_DeletionFailed).ConfigureAwait(false);
            return CascadeFlowOutcome.Failed;
        }

        // With no consumer projects there is nothing to fan out, so the caller falls back to its
        // normal local delete without prompting.
        if (impact.AffectedConsumerProjectCount == 0)
        {
            return CascadeFlowOutcome.HandledLocally;
        }

        // Set only by the destructive action; the Cancel no-op and any other dismissal leave it
        // false, which maps to UserCancelled.
        var confirmed = false;
        var userResponse = await BlockingUserNotification.ShowWarning(
            FormatImpactMessage(impact),
            StringResources.TemplateCascade_ConfirmTitle,
            NotificationAction.ForAction(() =>
                {
                    confirmed = true;
                },
                StringResources.TemplateCascade_DeleteInAllConsumers,
                isDestructive: true),
            NotificationAction.NoOp(StringResources.Cancel)).ConfigureAwait(false);
        // ShowWarning returns a task that completes once the dialog is shown; awaiting it waits
        // for the user's choice, so confirmed is only read after the action has had a chance to
        // run.
        await userResponse;

        if (!confirmed)
        {
            return CascadeFlowOutcome.UserCancelled;
        }

        try
        {
            // On success the caller should not perform a separate local delete; this covers the
            // master item and its consumers.
            await cloudProjectManager.CascadeDeleteTemplateItem(request).ConfigureAwait(false);
            return CascadeFlowOutcome.CascadeApplied;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Cascade delete request failed.");
            await BlockingUserNotification.ShowWarning(
                StringResources.TemplateCascade_DeleteFailedMessage,
                StringResources.TemplateDesigner_DeletionFailed).ConfigureAwait(false);
            return CascadeFlowOutcome.Failed;
        }
    }

    /// <summary>
    /// Formats the impact message using the delete request
    /// </summary>
    /// <param name="impact">Information about how many items need to be removed for this delete</param>
    /// <returns>Summary of the impact</returns>
    private static string FormatImpactMessage(TemplateDeleteImpact impact)
    {
        var culture = CultureInfo.CurrentCulture;
        var format = StringResources.TemplateCascade_ImpactMessageFormat;
        // Argument order must match the placeholders in TemplateCascade_ImpactMessageFormat: {0}
        // records, {1} links, {2} trait data, {3} consumer projects. For example, 12, 3, 40 and 2
        // fill those slots in that order.
        Span<object?> args = [
            impact.AffectedRecordCount,
            impact.AffectedLinkCount,
            impact.AffectedTraitDataCount,
            impact.AffectedConsumerProjectCount];

        // The span is passed as the params argument list, and the current culture formats the
        // counts, for example with digit grouping.
        return string.Format(culture, format, args);
    }
}
