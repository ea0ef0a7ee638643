using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using DorneBex.CollectionUtilities;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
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
        private async Task Delete(RecordTypeTreeItemViewModel item)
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

                // The cascade flow decides first; any outcome other than NotApplicable ends the
                // request here, and the form is removed only when the cascade was actually
                // applied.
                var cascadeOutcome = await Galsanex.Services.TemplateItemCascadeDeleteFlow.TryRunAsync(TemplateItemType.RecordType, item.Key.Id, Logger);
                if (cascadeOutcome != Galsanex.Services.TemplateItemCascadeDeleteFlow.CascadeFlowOutcome.NotApplicable)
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
                        NotificationAction.ForAction(() => FullDeleteForm(item), StringResources.Delete, strongAction: true),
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
                        var retrievedCount = await storage.GetCountOfRecords(recordTypeTreeItemGroup.Select(g => g.Key));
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
                        NotificationAction.ForAction(() => FullDeleteForm(recordTypeTreeItem), StringResources.DeleteAll, strongAction: true),
                        NotificationAction.NoOp(StringResources.Cancel));

                    // Returning here leaves the delete to the dialog's Delete All action; falling
                    // through would delete without confirmation.
                    return;
                }
            }

            await FullDeleteForm(recordTypeTreeItem);
        }

        /// <summary>
        /// Removes the selected record type from the current template and saves the changes.
        /// </summary>
        /// <param name="recordTypeTreeItem">The record type tree item to delete.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        private async Task FullDeleteForm(RecordTypeTreeItemViewModel recordTypeTreeItem)
        {
            IsBusy = true;

            var msg = new ProgressMessage(string.Format(StringResources.TemplateDesigner_DeletingFormat, recordTypeTreeItem.Text), indeterminate: true);
            // Marks a delete as running for the whole removal; reset in the outer finally whether
            // the removal succeeds or fails.
            _deleteInProgress = true;

            try
            {
                try
                {
                    Logger.LogInformation($"Full delete record type: {recordTypeTreeItem.Text}");

                    var deleted = new List<RecordTypeTreeItemViewModel>();
                    // Fields are skipped because only record-type level items are deleted; each
                    // deletable item adds what it removed to the deleted list used below.
                    await Task.Run(async () =>
                    {
                        // Remove from live object structures.
                        recordTypeTreeItem.GetGroup()
                            .Where(i => i is not FieldViewModel)
                            .OfType<IDeletableTreeItemViewModel<RecordTypeTreeItemViewModel>>()
                            .ForEach(d => d.Delete(deleted));
                    });

                    // Template and form structures are changed on the UI thread, and only after
                    // the tree removal has finished, so they reflect exactly the items collected
                    // in deleted.
                    await App.InvokeOnUIAsync(() =>
                    {
                        // Remove items from shared dependency structures.
                        Template.RecordTypes.Remove(deleted.Select(r => r.Key));

                        foreach (var rt in deleted)
                        {
                            Storage.Form.DeleteFromAllExceptionsForRecordType(rt.Key);
                        }

                        // Reassigning the form and template pushes the changes to the main view
                        // model so dependent views reload.
                        MainViewModel.Storage.Form = Storage.Form;  // reload recordform
                        MainViewModel.TemplateManager.Template = Template;

                        Logger.LogDebug($"Removed {recordTypeTreeItem.Text} from layout, radio, check and combo groups.");
                    }).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Errors are reported to the user and logged rather than rethrown, so callers
                    // such as dialog actions do not see the failure.
                    await UserNotification.ShowError(string.Format(StringResources.TemplateDesigner_FailedToDeleteRecordType, recordTypeTreeItem.Text), StringResources.TemplateDesigner_DeletionFailed);

                    Logger.LogError(e, "Failed to delete record type");
                }
            }
            finally
            {
                _deleteInProgress = false;

                // The progress message is hidden only if it was shown or requested, so the finally
                // does not hide a message that never appeared.
                if (msg.IsShowing || msg.IsShowRequested)
                {
                    await msg.Hide();
                }

                IsBusy = false;
            }

            Logger.LogDebug("Finished deletion");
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
