/*
 * Loads the template, finishes opening the designer in new or edit mode, groups a selected record
 * type under a new group, and deletes record types along with their records. For a new template,
 * Open either saves at once behind a progress screen or, if the details dialog was cancelled, lets
 * the user discard or go back. Grouping shows a creation wizard and links its result when the
 * wizard hides. FullDeleteForm removes a group's items on a worker thread and then updates the
 * tree on the UI thread. DestroyRecords counts the affected records, asks the user, and deletes
 * them only after confirmation.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using DynamicData;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services; using Galsanex.Storage;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Licensing;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.ViewModel;

public partial class TemplateDesignerViewModel : ScreenViewModel<TemplateDesignerMessage>, IRecordTypeTreeEditor, ITabItem
{
    private async Task LoadCore(TemplateDesignerMessage message)
    {
        Logger.LogInformation(Message.TemplateToEdit == null ? "load template in new mode" : "load template in edit mode");
        Logger.LogDebug("Loading template to edit");
        await TemplateManager.Load(message.TemplateToEdit);
        Logger.LogDebug("Finished loading template to edit");
    }

    /// <summary>
    /// For a new template the header is built from the template's name before the cancel check, so
    /// both branches show it; edit mode only updates the header and sub-header.
    /// </summary>
    private async ValueTask Open(bool isNewTemplate, EditTemplateDetailsMessage m)
    {
        if (isNewTemplate)
        {
            HeaderText = StringResources.TemplateDesigner_NewTemplate + " - " + Template.TemplateInfo.Name;

            if (m.Cancelled)
            {
                Logger.LogInformation("Cancelled new template creation");

                await UserNotification.ShowNormal(StringResources.TemplateDesigner_CancelNewTemplate,
                    StringResources.TemplateDesigner_AbortNewTemplate,
                    NotificationAction.ForAction(LeaveCreateTemplate, StringResources.TemplateDesigner_DiscardNewTemplate),
                    NotificationAction.ForAction(GoBackFromLeaveCreateTemplate, StringResources.Continue)
                );
            }
            else
            {
                Logger.LogInformation($"Creating {HeaderText}");
                // The progress screen is shown before Save and hidden after it whether Save
                // succeeds or fails.
                ProgressMessage screen = await ProgressMessage.ShowAsync(StringResources.TemplateDesigner_SavingTemplate);
                Exception saveEx = null;
                try
                {
                    await Save();
                }
                catch (Exception ex)
                {
                    // we have to hide the screen regardless if an error occurs...
                    saveEx = ex;
                }
                await screen.Hide();
                // ExceptionDispatchInfo rethrows the Save failure with its original stack trace
                // after the progress screen is gone.
                if (saveEx != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(saveEx).Throw();
            }
        }
        else
        {
            HeaderText = string.Format(StringResources.EditFormat, Template.TemplateInfo.Name);
            InvalidateSubHeaderText();
        }
    }

    /// <summary>
    /// Hides this screen's message, which leaves template creation without saving.
    /// </summary>
    private async Task LeaveCreateTemplate()
    {
        await ScreenChangeMessageExtensions.TryHide(Message).ConfigureAwait(false);
    }

    /// <summary>
    /// Reopens the details dialog so the user can carry on creating the template.
    /// </summary>
    private async Task GoBackFromLeaveCreateTemplate()
    {
        await ShowEditTemplateDetailsDialog(true).ConfigureAwait(false);
    }

    private Task GroupFormCore()
    {
        // Grouping needs a selected item with siblings; otherwise no wizard is shown and a
        // completed task is returned.
        if (HasSiblings(Selected)
         && Selected != null)
        {
            // The selection is copied so the Hidden handler links the item that was selected when
            // the wizard opened, even if the selection changes meanwhile.
            RecordTypeTreeItemViewModel selectedToGroup = Selected;
            Logger.LogInformation("Grouping {name}", selectedToGroup.Text);

            // A top-level item has no parent, so the wizard receives a null parent key.
            RecordTypeCreationWizardMessage msg = RecordTypeCreationWizardMessage.NewGroup(selectedToGroup.Parent?.Key, selectedToGroup.Key);

            msg.Hidden += (_, args) =>
            {
                // A null ResultGroup means the wizard closed without creating a group, so nothing
                // is linked.
                if (msg.ResultGroup == null)
                {
                    Logger.LogInformation("Group record type cancelled");
                    return;
                }

                _analytics.TrackEvent("Indent+NewGroup");

                RecordType newGroup = msg.ResultGroup;
                // Any failure in Link is reported through HandleRecordTypeOperationFailureAsync
                // rather than escaping the fire-and-forget task.
                args.HandleAsync(async () =>
                {
                    try
                    {
                        await Link(newGroup, selectedToGroup);
                    }
                    catch (Exception ex)
                    {
                        await HandleRecordTypeOperationFailureAsync(ex, "indent");
                    }
                }).SafeFireAndForget(Logger);
            };
            // Returns when the wizard is shown; linking happens later, in the Hidden handler.
            return msg.Show();
        }

        return Task.CompletedTask;
    }

    private async Task FullDeleteForm(RecordTypeTreeItemViewModel recordTypeTreeItem)
    {
        IsBusy = true;
        ProgressMessage msg = new();
        // Marks a delete as running for the whole removal, so the data changes it makes do not
        // refresh the tree; reset in finally whether the removal succeeds or fails.
        _deleteInProgress = true;
        try
        {
            List<RecordTypeTreeItemViewModel> deleted = new();

            // Deletion runs on the thread pool; tree changes wait until the UI-thread step below.
            await Task.Run(async () =>
            {
                // The group is processed back to front, so a group of A, B, C is deleted as C, B,
                // A.
                foreach (RecordTypeTreeItemViewModel item in recordTypeTreeItem.GetGroup().Reverse())
                {
                    Logger.LogInformation($"Deleting record type {item.FullPath ?? item.Text}");
                    if (!await RecordDeletionManager.DeleteRecordTypeAndRecords(
                        TemplateManager,
                        item.Key,
                        Logger,
                        s =>
                        {
                            // The progress screen opens only when the first status arrives, and
                            // the two flags stop a second Show request.
                            if (!msg.IsShowing && !msg.IsShowRequested)
                                msg.Show().SafeFireAndForget(Logger);
                            msg.Status = s;
                        }).ConfigureAwait(false))
                    {
                        // A false result stops the loop, so items earlier in the group are kept,
                        // while those already deleted are still removed from the tree.
                        break;
                    }
                    // The lookup, the deleted list and the template are updated only after the
                    // deletion call succeeds, so a failing record type stays in all three.
                    RecordType recordType = item.Key;
                    _formDictionary.Remove(recordType.Id);
                    deleted.Add(item);
                    Template.Forms.Remove(recordType);
                }
            }).ConfigureAwait(false);

            // AllRecordTypes is changed on the UI thread, and the selection is cleared because it
            // may point to a removed item.
            await App.InvokeOnUIAsync(() =>
            {
                foreach (RecordTypeTreeItemViewModel item in deleted)
                    AllRecordTypes.Remove(item);
                Selected = null;
            });
        }
        catch (Exception e)
        {
            await UserNotification.ShowError(string.Format(StringResources.TemplateDesigner_FailedToDeleteRecordType, recordTypeTreeItem.Text), StringResources.TemplateDesigner_DeletionFailed);

            Logger.LogError(e, "Failed to delete record type");
        }
        finally
        {
            _deleteInProgress = false;
            // TryHide runs even if no status was ever reported and the screen was never shown.
            await ScreenChangeMessageExtensions.TryHide(msg);
            IsBusy = false;
        }
    }

    private async Task DestroyRecords(params RecordTypeTreeItemViewModel[] group)
    {
        IDataStorage storage = TemplateManager.GetDataStorage();

        // Counting runs on a worker thread and gives the total plus one message per destroyed
        // record for the warning.
        Task<(int, IReadOnlyList<string> Messages)> countTask = Task.Run(
            () => CountRecordsDestroyedByDelete(storage, group));

        (int totalCount, IReadOnlyList<string> destroyedMessages) = await countTask.ConfigureAwait(false);

        WarnCloudDeleteMessage msg = new()
        {
            Title = StringResources.TemplateDesigner_DeleteRecordTypeQuestion,
            Description = string.Format(CultureInfo.CurrentCulture, StringResources.TemplateDesigner_DeleteRecordsWarning, totalCount),
            DestroyedRecords = destroyedMessages,
        };

        await ShowWarnDeleteMessage(msg);
        // NoDelete stays set unless the user pressed the delete button, and in that case nothing
        // is removed.
        if (msg.NoDelete)
            return;

        // Records of each group member are streamed from storage and deleted one at a time.
        foreach (RecordTypeTreeItemViewModel member in group)
            await foreach (Record record in storage.GetRecords(member.Key).ConfigureAwait(false))
                await record.DeleteRecord(storage, true).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows the warning with the records that would be destroyed and waits for the answer;
    /// only the delete button clears <see cref="WarnCloudDeleteMessage.NoDelete"/>.
    /// </summary>
    private static async Task ShowWarnDeleteMessage(WarnCloudDeleteMessage msg)
    {
        // A null or empty list of destroyed records shows only the description; otherwise each
        // message goes on its own line.
        string text = msg.DestroyedRecords is { Count: > 0 }
            ? msg.Description + Environment.NewLine + string.Join(Environment.NewLine, msg.DestroyedRecords)
            : msg.Description;
        bool confirmed = false;
        var notification = await BlockingUserNotification.ShowWarning(text, msg.Title,
            NotificationAction.ForAction(() => confirmed = true, StringResources.Delete),
            NotificationAction.NoOp(StringResources.Cancel));
        // Waits until the warning is dismissed, so confirmed holds the final choice.
        await notification;
        msg.NoDelete = !confirmed;
    }
}
