using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// View model of the template designer page.
    /// </summary>
    public partial class TemplateDesignerViewModel : ScreenViewModel<TemplateDesignerMessage>, IRecordTypeTreeEditor, IRecordTypeTree, INotifyPropertyChanged, ITabItem
    {
        #region Methods

        /// <summary>
        /// Runs the Delete confirm and removes the selected record type
        /// from the current template.
        /// </summary>
        /// <param name="item">The record type tree item to delete.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task Delete(RecordTypeTreeItemViewModel item)
        {
            // Only one delete request runs at a time; a second request while one is pending
            // returns here without touching the in-flight flag, which the finally below clears
            // only for the request that set it.
            if (!TryBeginDeleteRequest(item))
                return;

            try
            {
                if (!await Galsanex.Services.ProjectTemplateGuards.EnsureCanEditTemplate(TemplateManager.GetDataStorage()?.StorageInfo).ConfigureAwait(false))
                    return;

                // The cascade flow decides first; any outcome other than HandledLocally ends the
                // request here, and the form is removed only when the cascade was actually
                // applied.
                var cascadeOutcome = await Galsanex.Services.TemplateItemCascadeDeleteFlow.TryRunAsync(TemplateItemType.RecordType, item.Key.Id, Logger);
                if (cascadeOutcome != Galsanex.Services.TemplateItemCascadeDeleteFlow.CascadeFlowOutcome.HandledLocally)
                {
                    if (cascadeOutcome == Galsanex.Services.TemplateItemCascadeDeleteFlow.CascadeFlowOutcome.CascadeApplied)
                    {
                        await FullDeleteForm(item);
                    }

                    return;
                }

                var hasData = await TemplateManager.HasData(item.Key);

                if (!hasData)
                {
                    // A record type with no records of its own still counts as having data when
                    // its group holds more than itself, so deleting it would take sub-items with
                    // it.
                    hasData = item.GetGroup().Count() > 1;
                }

                if (hasData)
                {
                    Logger.LogWarning($"{item.Text} has existing data and the user has attempted to delete");
                    // The dialog result is kept so the pending confirmation can be tracked after
                    // this method returns; the delete itself runs only from the dialog action.
                    _pendingDeleteConfirmation = await UserNotification.ShowWarning(
                        string.Format(StringResources.TemplateDesigner_HasDataConfirmDelete, item.Text),
                        StringResources.ConfirmDelete,
                        NotificationAction.ForAction(() => FullDeleteForm(item), StringResources.Delete, isDestructive: true),
                        NotificationAction.NoOp(StringResources.Cancel));
                }
                else
                {
                    await ConfirmDelete(item);
                }
            }
            finally
            {
                // Cleared even on early returns and exceptions, so a failed guard or cancelled
                // dialog never blocks later delete requests.
                _deleteRequestInFlight = false;
            }
        }

        /// <summary>
        /// Display confirmation dialog and removes the selected record types.
        /// </summary>
        /// <param name="recordTypeTreeItem">The record type tree item to delete.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        private async Task ConfirmDelete(RecordTypeTreeItemViewModel recordTypeTreeItem)
        {
            Logger.LogInformation($"Deleting record type {recordTypeTreeItem.Text}");

            // Without active data storage there are no records to count, so the form is removed
            // without a records warning.
            if(TemplateManager.IsDataStorageActive)
            { 

                var storage = TemplateManager.GetDataStorage()!;

                // Materialized once so the record count and the name list describe the same set of
                // record types.
                var recordTypeTreeItemGroup = recordTypeTreeItem
                    .GetGroup()
                    .ToArray();

                int count;
                IReadOnlyList<string> entityNames;

                IsBusy = true;
                try
                {
                    (count, entityNames) = await Task.Run<(int, IReadOnlyList<string>)>(async () =>
                    {
                        var (retrievedCount, _) = await CountRecordsDestroyedByDelete(storage, recordTypeTreeItemGroup);
                        var retrievedEntityNames = recordTypeTreeItemGroup.Select(rt => rt.Text).ToList();

                        return (retrievedCount, retrievedEntityNames);
                    }).ConfigureAwait(false);
                }
                finally
                {
                    IsBusy = false;
                }

                // Zero records means nothing is lost, so the delete goes ahead without asking; one
                // record picks the singular wording, more the plural.
                if (count > 0)
                {
                    var affectedRecordTypeList = BuildAffectedRecordTypeList(entityNames);

                    var text = string.Format(count == 1 ? StringResources.TemplateDesigner_ConfirmDeleteRecordsSingle : StringResources.TemplateDesigner_ConfirmDeleteRecordsPlural, count, affectedRecordTypeList);
                    Logger.LogWarning($"Warning user that deleting {recordTypeTreeItem.Text} would destroy {count} record(s) in {string.Join(", ", entityNames)}");

                    _pendingDeleteConfirmation = await UserNotification.ShowWarning(
                        text, 
                        string.Format(StringResources.TemplateDesigner_HasAssociatedRecords, recordTypeTreeItem.Text),
                        NotificationAction.ForAction(() => FullDeleteForm(recordTypeTreeItem), StringResources.DeleteAll, isDestructive: true),
                        NotificationAction.NoOp(StringResources.Cancel));

                    // Returning here leaves the delete to the dialog's Delete All action; falling
                    // through would delete without confirmation.
                    return;
                }
            }

            await FullDeleteForm(recordTypeTreeItem);
        }

        /// <summary>
        /// Links <paramref name="recordTypeToGroup"/> as a sub group of
        /// <paramref name="newGroup"/>.
        /// </summary>
        /// <param name="newGroup">The group that becomes the parent.</param>
        /// <param name="recordTypeToGroup">The item to place under the group.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        private async Task Link(RecordType newGroup, RecordTypeTreeItemViewModel recordTypeToGroup)
        {
            Logger.LogInformation($"Grouping {recordTypeToGroup.Text} underneath new group '{newGroup.Name}'");
            // A copy of the key with the new parent is saved; the existing key object is left
            // unchanged.
            var itemToUpdate = recordTypeToGroup.Key with { GroupParent = newGroup };
            await Storage.Update(itemToUpdate);
        }

        /// <summary>
        /// Logs a failed tree operation, informs the user and restores the tree
        /// from the template.
        /// </summary>
        /// <param name="ex">The exception that caused the failure.</param>
        /// <param name="operation">The name of the operation that failed.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        private async Task HandleRecordTypeOperationFailureAsync(Exception ex, string operation)
        {
            Logger.LogError(ex, $"Failed to {operation} record type in template designer");
            // Fired without awaiting so the tree refresh is not held up by the toast; errors in it
            // go to the logger.
            ToastNotification.ShowError(StringResources.TemplateDesigner_FailedToReorderRecordType).SafeFireAndForget(Logger);

            try
            {
                // Rebuilding from the template undoes any partial change in the tree; the
                // selection is cleared on the UI thread since the selected item may no longer
                // exist.
                await Refresh().ConfigureAwait(false);
                await App.InvokeOnUIAsync(() => Selected = null).ConfigureAwait(false);
            }
            catch (Exception refreshException)
            {
                // A refresh failure is only logged so this handler never throws on top of the
                // original failure.
                Logger.LogError(refreshException, $"Failed to refresh the record type tree after an unsuccessful {operation}");
            }
        }

        #endregion
    }
}
