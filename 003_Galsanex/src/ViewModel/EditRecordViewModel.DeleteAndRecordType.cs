/*
 * Handles the record-level actions of the edit screen: deleting a record with a prompt, silently
 * removing a new record's soft-saved draft, auto-completing a task, and applying a chosen record
 * type. These methods share Record, Message, RecordTraits and FinalRecordType. Draft deletion
 * clears each trait editor's soft-saved value before deleting the record itself. Loading a record
 * type sets the title and Record.RecordType, then builds the trait editors and finishes the
 * context before the traits.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;

#endregion

namespace Galsanex.ViewModel;

/// <summary>
/// This view model represents a screen where users can edit record values
/// </summary>
public partial class EditRecordViewModel : ScreenViewModel<EditRecordMessage>, IRecordEditor, INotifyPropertyChanged
{
    /// <summary>
    /// A record with no Original has never been saved, so the screen just closes. Otherwise the
    /// deletion manager prompts, and the outcome comes back through OnRecordDeleted or
    /// OnRecordDeleteAborted.
    /// </summary>
    private async Task DeleteRecordAsync()
    {
        Logger.LogInformation($"Deleting {FinalRecordType!.Name} record");

        if (Record.Original == null)
        {
            await Hide().ConfigureAwait(false);
            return;
        }

        // The snapshot is built from the current edited values, not from Original.
        var tempRecord = RecordViewModel.Create(Record.ToImmutableObject(), Storage);
        tempRecord.Deleted += OnRecordDeleted;
        tempRecord.DeleteAborted += OnRecordDeleteAborted;

        await RecordDeletionManager.PromptDelete(tempRecord);
    }

    /// <summary>
    /// Deletes without prompting: each trait editor first drops its own soft-saved value, then the
    /// record is deleted with false as the second argument, and finally the message's saved record
    /// is cleared.
    /// </summary>
    private async Task DeleteSoftSavedRecordIfFoundAsync()
    {
        // Nothing is deleted unless the current user has a valid license selected.
        if (!await _subscriptionManager.CurrentUserHasValidLicenseSelectedAsync())
        {
            Logger.LogDebug("Invalid license is preventing deletion/changes");
            return;
        }

        if (IsEdit)
        {
            // we browse away from edited records when we don't want to save so we can reset it
            Logger.LogError("We should NOT delete soft save data on edited records!!! Need to Fix this!");
            return;
        }

        Logger.LogInformation("Deleting soft saved field data");
        // delete soft saved field data
        var fields = RecordTraits;

        // A null RecordTraits means the view model was already torn down, so there is nothing left
        // to clear.
        if (fields == null)
        {
            Logger.LogWarning("Viewmodel was already cleaned up when delete soft saved was invoked");
            return;
        }

        foreach (var a in fields)
        {
            await a.TraitData!.OnDeleteSoftSave();
        }

        Logger.LogInformation($"Deleting soft saved record {Record.Name}");

        // delete soft saved record
        try
        {
            // Without an Original, a snapshot of the current values is deleted instead.
            var tempRecord = new RecordViewModel(Record.Original ?? Record.ToImmutableObject(), Storage);

            var result = await RecordDeletionManager.DeleteRecord(tempRecord, false);

            // Item1 carries success. A failure only shows an error toast, and the steps below
            // still run.
            if (!result.Item1)
            {
                await ToastNotification.ShowError(string.Format(StringResources.EditRecord_FailedToDeleteRecord, Record.Name));
            }
        }
        catch (InvalidOperationException e)
        {
            // An InvalidOperationException is only logged, so the saved record on the message is
            // still cleared afterwards.
            Logger.LogWarning(e, e.Message);
            Logger.LogWarning("Soft save delete failed.");
        }

        if (Message != null)
        {
            // this will force the "NEW" action type, when re-entering the creation form in the case of a soft delete. 
            Message.SavedRecord = null;
        }

        Logger.LogInformation("Finished soft-save delete");
    }

    /// <summary>
    /// Acts only on task forms. It collects link traits flagged CompletesTask, and completes and
    /// saves the task only when there is at least one and every one has a selection. For example,
    /// with two flagged links and one selected, nothing happens. With both selected, it completes,
    /// saves, closes and shows a toast. The Count check matters because All on an empty list is
    /// true.
    /// </summary>
    internal async Task SaveAndCloseAsyncIf()
    {
        var linkTraitTemplatesThatCompleteTask = new List<LinkTraitDataEditor>();

        foreach (var a in RecordTraits!)
        {
            if (a.Trait.DataType != DataType.Link)
            {
                continue;
            }


            if (a.TraitData is not LinkTraitDataEditor tv)
            {
                continue;
            }

            if (!IsTaskForm)
            {
                continue;
            }

            if (tv.MetaData?.CompletesTask != true)
            {
                continue;
            }

            linkTraitTemplatesThatCompleteTask.Add(tv);
        }

        if (linkTraitTemplatesThatCompleteTask.Count > 0 && linkTraitTemplatesThatCompleteTask.All(r => r.HasSelected))
        {
            var rt = FinalRecordType?.Name;
            Logger.LogInformation($"Task {rt} will be marked done since all the required related recordTypes have been created");
            Record.CompleteTask(true);
            // IsComplete is raised by hand after CompleteTask changes the record.
            OnPropertyChanged(nameof(IsComplete));
            await SaveAndCloseAsync();
            await ToastNotification.ShowSuccess(string.Format(StringResources.EditRecord_CompletedTask, rt));
        }
        else
        {
            Logger.LogInformation("Not all required completion tasks have data. Task cannot yet be auto completed");
        }
    }

    /// <summary>
    /// When editing a record with no name, the title uses the type name plus the record date in the
    /// short "g" format. A new record uses the NewName format.
    /// </summary>
    private async Task LoadRecordTypeAsync(RecordType finalRecordType)
    {
        if (IsEdit)
        {
            if (string.IsNullOrEmpty(Record.Name))
            {
                Name = string.Format(StringResources.EditFormat, finalRecordType.Name + " " + Record.Date.ToString("g"));
            }
            else
            {
                Name = string.Format(StringResources.EditFormat, Record.Name);
            }
        }
        else
        {
            Name = string.Format(StringResources.EditRecord_NewName, finalRecordType.Name);
        }

        // The chosen type is kept on the message when one exists, otherwise in _baseRecordType.
        if (Message != null)
        {
            Message.FinalRecordType = finalRecordType;
        }
        else
        {
            _baseRecordType = finalRecordType;
        }

        // Assigned before the IsStyleOverridable and Color notifications and before the trait
        // editors are built.
        Record.RecordType = finalRecordType;
        OnPropertyChanged(nameof(IsStyleOverridable));
        OnPropertyChanged(nameof(Color));

        var recordValueEditors = await GetRecordTypeTraitViewModels(finalRecordType);

        // The context is finished before the traits, both from the same editor list.
        await FinishLoadContext(recordValueEditors);
        await FinishLoadRecordTypeTraits(recordValueEditors);
    }
}
