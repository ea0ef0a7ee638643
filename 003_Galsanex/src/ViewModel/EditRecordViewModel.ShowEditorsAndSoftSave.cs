using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using DorneBex.Gis;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.WebApi.Shared.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel;

public partial class EditRecordViewModel : ScreenViewModel<EditRecordMessage>, IRecordEditor
{
    /// <summary>
    /// Status of a duplicate entry check
    /// </summary>
    public enum DuplicateEntryStatus { NoDuplicate, Duplicate, Edit };

    /// <summary>
    /// Show the screen for customizing the fields of the record type.
    /// </summary>
    /// <returns></returns>
    public async Task ShowEditRecordType()
    {
        Logger.LogInformation("Showing the edit fields screen");
        // Forces the fields to be rebuilt when this screen reloads after the record type is
        // customized.
        _invalidateFieldsOnReload = true;

        var withProgress = await ProgressMessage.ShowAsync().ConfigureAwait(false);
        // Draft is saved before leaving so values survive the record type changes; an empty id
        // means no sub-section triggered the save.
        await SoftSave("").ConfigureAwait(false);

        var message = new EditRecordTypeMessage(Record.RecordType);
        App?.TrackEvent("Customize Fields", null);

        await withProgress.Hide();
        await message.Show().ConfigureAwait(false);
    }

    /// <summary>
    /// Show the style editor for the traits of this record.
    /// </summary>
    /// <returns></returns>
    public async Task ShowEditStyle()
    {
        var traits = RecordTraits?.Select(t => t.Trait);

        // Edited records are skipped because SoftSave refuses them anyway.
        if (!IsEdit)
            await SoftSave("");

        var msg = EditStyleMessage.Create(traits, Record.ToImmutableObject(), FinalRecordType);
        // Subscribed before Show so the hide notification cannot be missed.
        msg.Hidden += OnEditStyleHidden;
        await msg.Show();
    }

    /// <summary>
    /// Takes the style chosen on the style screen into the record being edited: a reset clears the
    /// record's own style, a cancel keeps it, and any other result takes the chosen style.
    /// </summary>
    private void OnEditStyleHidden(object? sender, AsyncEventArgs e)
    {
        if (sender is not EditStyleMessage msg)
        {
            return;
        }

        msg.Hidden -= OnEditStyleHidden;
        switch (msg.Result)
        {
            case null:
            case EditStyleMessage.EditStyleResult.Cancelled:
                return;
            case EditStyleMessage.EditStyleResult.Reset:
                Record.Style = null;
                break;
            default:
                Record.Style = msg.StyleToEdit;
                break;
        }

        OnPropertyChanged(nameof(StyleData));
        OnPropertyChanged(nameof(Color));
        OnPropertyChanged(nameof(Icon));
    }

    /// <summary>
    /// Shows the given sub-section tab, or the main tab when null.
    /// </summary>
    /// <returns></returns>
    public async Task ShowTab(RecordValueEditor? recordValueEditor)
    {
        // -1 marks the main tab; IndexOf also yields -1 if the editor is not in SubsectionTraits.
        TabIndex = recordValueEditor is not null ? SubsectionTraits.IndexOf(recordValueEditor) : -1;

        // update visibilities of the containerviewbars in the TabSection
        foreach (var cvb in SubsectionTraits)
        {
            if (cvb != recordValueEditor)
                cvb.IsSelected = false;
        }

        if (recordValueEditor is null)
        {
            CurrentSubsectionTab = null;

            if (Selected is not null && !Selected.IsSelected)
                Selected.IsSelected = true;

            return;
        }

        // Tab view models are created once per editor and cached, so the progress message only
        // shows on first visit.
        if (!_subsectionTabViewModels.ContainsKey(recordValueEditor))
        {
            var withProgress = await ProgressMessage.ShowAsync().ConfigureAwait(false);
            try
            {
                await CreateSubsectionTabViewModel(recordValueEditor).ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                Logger.LogError(exc, exc.Message);
                await ToastNotification.ShowError(string.Format(StringResources.EditRecord_FailedToLoadTab, recordValueEditor.Trait.Name));
            }

            await withProgress.Hide();
        }

        // Nothing more to show if creation failed above, since the error is only logged and
        // toasted.
        if (!_subsectionTabViewModels.TryGetValue(recordValueEditor, out var viewModel))
            return;
        CurrentSubsectionTab = viewModel;

        // If there is a nested sub-section and it is showing, show the nested sub-section
        if (viewModel is EditRecordViewModel nestedSubsectionViewModel)
        {
            // Restores the nested tab that was last showing rather than resetting to its main tab.
            if (nestedSubsectionViewModel.CurrentSubsectionTab is not null)
            {
                // find the nested sub-section view model
                foreach (var vm in nestedSubsectionViewModel._subsectionTabViewModels)
                {
                    if (vm.Value == nestedSubsectionViewModel.CurrentSubsectionTab)
                    {
                        // Setting IsSelected on an already selected key may not raise a change, so
                        // ShowTab is called directly to refresh it.
                        if (vm.Key.IsSelected) // if showing already, just show it since we may want to refresh
                            await nestedSubsectionViewModel.ShowTab(vm.Key);
                        else
                            vm.Key.IsSelected = true;

                        break;
                    }
                }
            }
            else if (!nestedSubsectionViewModel.MainTabSupportsDataEntry && nestedSubsectionViewModel.SubsectionTraits?.Count > 0)
            {
                var subsectionEditor = nestedSubsectionViewModel.SubsectionTraits.FirstOrDefault();
                if (subsectionEditor is not null)
                {
                    subsectionEditor.IsSelected = true;
                    await nestedSubsectionViewModel.ShowTab(subsectionEditor);
                }
            }
            else if (nestedSubsectionViewModel.Selected is null && nestedSubsectionViewModel.RecordTraits.Count > 0)
            {
                // select this view model's first field as the selected one
                await nestedSubsectionViewModel.SelectIndex(0);
            }
        }
        else if (viewModel is RelatedTableEditor relatedTableEditor)
        {
            await relatedTableEditor.OnShow();
        }

        // Set last so selection change handlers see CurrentSubsectionTab already updated.
        if (!recordValueEditor.IsSelected)
            recordValueEditor.IsSelected = true;
    }

    /// <summary>
    /// Save the record in progress when its values have changed since the last soft save.
    /// </summary>
    /// <param name="saveTriggerSubsectionRecordId"></param>
    /// <returns>Whether or not the record is soft saved</returns>
    public async Task<bool> SoftSave(string saveTriggerSubsectionRecordId)
    {
        // Records that already have an original and are not drafts are never soft saved, so edits
        // to committed records are not written as drafts.
        if (Record.Original != null && IsEdit && !IsSoftSaved)
        {
            Logger.LogWarning("Soft saving should not be used on edited records");
            return false;
        }

        if (RecordTraits is null || FinalRecordType == null)
        {
            Logger.LogWarning("Cannot soft save because viewmodel was cleaned");
            return false;
        }

        bool saved;
        try
        {
            // Guards against overlapping saves; the check sits inside the try so a skipped save
            // still reaches no state change.
            if (IsSoftSaving)
            {
                Logger.LogInformation("Skipping soft save " + FinalRecordType.Name + "  since it is already in progress");
                return false;
            }

            if (!HasChanges)
            {
                Logger.LogDebug("No need to soft save, no changes");
                return false;
            }

            var values = RecordTraits.Select(t => t.TraitData.DisplayValue).ToArray();
            if (_lastSoftSave != null && values.Length == _lastSoftSave.Length)
            {
                // Compares display values position by position with the snapshot from the last
                // successful save path; only reached when the lengths match, so a field count
                // change always forces a real save.
                var isSame = !values.Where((t, i) => t != _lastSoftSave[i]).Any();
                if (isSame)
                {
                    Logger.LogDebug("Data is same as last soft save");
                    // Returns true without saving because the stored draft already holds these
                    // exact values, and IsSoftSaved is left as it was.
                    return true;
                }
            }

            saved = await Save(true, saveTriggerSubsectionRecordId, false);
            // Snapshot is taken only after Save succeeds, so a save that fails or throws leaves the
            // previous snapshot and the next call retries.
            if (saved)
                _lastSoftSave = values;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Error soft saving");
            saved = false;
        }

        // A failed or thrown save clears IsSoftSaved, which reopens the edited-record guard above
        // on the next call.
        IsSoftSaved = saved;
        Logger.LogDebug("Finished soft save");
        return saved;
    }
}

/// <summary> Event args for custom key tap events </summary>
public class CustomKeyTapEventArgs(CustomKey key) : HandledAsyncEventArgs
{
    /// <summary>
    ///     The custom key that was tapped.
    /// </summary>
    public CustomKey Key { get; } = key;
}
