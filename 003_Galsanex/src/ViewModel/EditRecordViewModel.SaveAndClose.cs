/*
 * Saves the record being edited and closes its screen, while stopping overlapping saves. Back
 * starts SaveAndClose on the thread pool, or waits on a save that is already running. SaveAndClose
 * checks write permission, awaits Save under a progress message, and hides the root screen only
 * when Save returns true. ValidateTraits, SaveTraitData and ReShow handle field checks, selection
 * and reloading.
 */
using AsyncAwaitBestPractices;

using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

using Microsoft.Extensions.Logging;

using Galsanex.Auth;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;

using AppStrings = Galsanex.Properties.StringResources;

#nullable enable

namespace Galsanex.ViewModel;

public partial class EditRecordViewModel : ScreenViewModel<EditRecordMessage>, IRecordEditor
{
    /// <summary>
    /// Checks every showing field; the first one that cannot be saved is selected and the reason
    /// is shown. Conditionally hidden fields are not checked.
    /// </summary>
    private bool ValidateTraits()
    {
        // With no field list loaded, validation fails, so nothing counts as savable.
        if (RecordTraits == null)
        {
            return false;
        }

        foreach (var field in RecordTraits.Where(f => f.IsShowing))
        {
            // Checking stops at the first failing field, so fields after it are not checked and
            // only one warning appears.
            if (!field.CanSave(out var reason))
            {
                Logger.LogInformation("{Field} cannot be saved: {Reason}", field.Text, reason);
                ToastNotification.ShowWarning(reason).SafeFireAndForget(Logger);
                Select(field).SafeFireAndForget(Logger);
                return false;
            }
        }

        return true;
    }

    private async Task SaveAndClose()
    {
        // A non-null result means the permission check failed, so the method returns before any
        // progress message or save begins.
        if (await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(Storage.CurrentUser, Permissions.Write, AppStrings.EditRecord_NoWritePermission) is not null)
        {
            Logger.LogWarning($" {Storage.CurrentUser?.Role} role cannot save record");
            return;
        }

        // Hiding waits for the finally block so that _savingTask is cleared before the screen
        // closes. An exception or a false result from Save leaves the screen open.
        var shouldHide = false;

        try
        {
            // The using scope is the try block, so the progress message is disposed before the
            // catch shows an error or the finally hides the screen.
            await using var progress = await ProgressMessage.ShowAsync().ConfigureAwait(false);
            Logger.LogInformation($"User is saving record: {Record.Id}");

            // The task is stored before it is awaited, so a repeated Back awaits this save instead
            // of starting another.
            _savingTask = Save();
            var saved = await _savingTask.ConfigureAwait(false);

            if (saved)
            {
                _savingTask = null;
                shouldHide = true;
            }
            else
            {
                Logger.LogWarning("Save failed, cannot close");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            await UserNotification.ShowError(ex.Message, AppStrings.EditRecord_FailedToSave);
        }
        finally
        {
            // The field is cleared on every exit path, including failures, so a later Back can try
            // the save again.
            _savingTask = null;

            if (shouldHide)
            {
                await FindRootParent().Hide().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Set by Back while SaveAndClose runs. Together with _savingTask, it marks a save as in
    /// progress.
    /// </summary>
    private Task? _saveAndCloseTask;

    private async Task Back()
    {
        if (!FindRootParent().Message.IsActive())
        {
            Logger.LogWarning("Cannot save record, screen is no longer active");
            return;
        }

        // For example, a second Back during a save finds one of these tasks set, awaits it, and
        // returns without saving again.
        var savingTask = _savingTask ?? _saveAndCloseTask;
        if (savingTask != null)
        {
            Logger.LogWarning("Record save and close was already in process");
            await savingTask;
            return;
        }

        var saveAndCloseTask = Task.Run(SaveAndClose);
        _saveAndCloseTask = saveAndCloseTask;
        try
        {
            await saveAndCloseTask;
        }
        finally
        {
            // The field is cleared only if it still holds this call's task, so a task stored later
            // by another Back is kept.
            if (ReferenceEquals(_saveAndCloseTask, saveAndCloseTask))
            {
                _saveAndCloseTask = null;
            }
        }
    }

    private async Task SaveTraitData(IRecordValueEditor? selected)
    {
        if (selected == null)
        {
            Selected = null;
            return;
        }

        if (RecordTraits == null)
        {
            return;
        }

        Logger.LogDebug("Selecting field '{SelectedText}'", selected.Text);

        RecordValueEditor? trait = null;
        // Every editor except the one matching by reference is deselected, and that match is found
        // in the same pass.
        foreach (var traitValueEditor in RecordTraits)
        {
            if (!ReferenceEquals(traitValueEditor, selected))
            {
                traitValueEditor.IsSelected = false;
            }
            else
            {
                trait = traitValueEditor;
            }
        }

        if (trait == null)
        {
            Logger.LogError("Failed to find trait matching {RecordValueEditor}", selected);
            return;
        }

        // Selecting the same field again does nothing, so OnSelected does not run twice.
        if (ReferenceEquals(Selected, trait) && trait.IsSelected)
        {
            Logger.LogDebug("field already selected");
            return;
        }

        // A subsection editor is marked IsSelected but never becomes Selected.
        if (!trait.Trait.IsSubsection())
        {
            Selected = trait;
        }

        trait.IsSelected = true;
        if (selected.Trait.DataType == DataType.Link
            && selected.Trait.ValueType is 2 or 3)
        {
            // If we are navigating to a tab, we don't want to select the underlining record trait
            Selected = null;
            // ShowTab is not awaited; SafeFireAndForget logs any failure it raises.
            ShowTab(trait).SafeFireAndForget(Logger);
        }
        else if (selected.TraitData != null)
        {
            Logger.LogInformation("Selected field '{SelectedText}'", selected.Text);
            await selected.TraitData.OnSelected();
        }
    }

    private async Task ReShow(bool isEdit)
    {
        Logger.LogInformation($"Re-showing {Name} {(isEdit ? "for edit" : "recordType")}");
        // Field view models are rebuilt only when flagged, and the flag is then reset; historical
        // data is reloaded on every re-show.
        if (_invalidateFieldsOnReload)
        {
            var records = await GetRecordTypeTraitViewModels(FinalRecordType);
            await FinishLoadRecordTypeTraits(records);
            _invalidateFieldsOnReload = false;
        }

        await LoadHistoricalData();
    }
}
