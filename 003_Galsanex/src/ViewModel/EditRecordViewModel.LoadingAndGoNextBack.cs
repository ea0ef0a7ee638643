/*
 * Prefills a record form from its opening message and picks the context record, builds the sorted
 * field list once the trait editors are loaded, moves the selection forward and back through the
 * fields, and autosaves unsaved changes. LoadPrepopulatedFields decides the context record and the
 * header, and CompleteLoading fills RecordTraits, Sections, Columns and the subsections before it
 * raises LoadComplete. GoNext and GoBack walk RecordTraits in its sorted order from Selected, and
 * hand off to AdvanceFromLastField or RetreatFromFirstField when the walk runs past either end.
 * CheckForDirtyData is throttled by the shared _lastAutoSave stopwatch.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Ical.Net.DataTypes;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using NetTopologySuite.IO.Esri;
using Galsanex.Models;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel;

public partial class EditRecordViewModel :
    ScreenViewModel<EditRecordMessage>, IRecordEditor, INotifyPropertyChanged
{
    private async Task LoadPrepopulatedFields(ICollection<RecordValueEditor> fields)
    {
        TraitDataEditor? selectedTrait = null;
        Record? rootRecord = null;
        foreach (RecordValueEditor field in fields)
        {
            // In edit mode a link that already holds a record is not reloaded. It is only looked
            // at as a source for the context record, and the link for the origin relationship
            // field wins outright.
            if (IsEdit
                && field.TraitData is LinkTraitDataEditor { SelectedRecord: not null } selectedLink)
            {
                if (Message.OriginRelationshipField == field.RecordTypeTrait)
                {
                    selectedTrait = selectedLink;
                    rootRecord = selectedLink.SelectedRecord.Record;
                    break;
                }

                // When no link matches the origin field, the first required link that is filled is
                // used, and the scan goes on in case a later link matches the origin.
                if (field.Required && selectedTrait is null)
                {
                    selectedTrait = selectedLink;
                    rootRecord = selectedLink.SelectedRecord.Record;
                }

                continue;
            }

            var pair = await LoadPrepopulatedData(field);
            // The pair is taken only while selectedTrait is still null, so a field that returns no
            // trait leaves the choice open for the fields after it.
            if (selectedTrait is null) //only pick the first trait result
            {
                (selectedTrait, rootRecord) = pair;
            }
        }

        if (Message?.BulkAddOriginData != null && BulkAddOriginData != null)
        {
            await ToastNotification.ShowWarning(StringResources.EditRecord_FailedBulkAddMatch);
        }

        if (ContextRecord is null && (selectedTrait is not null || rootRecord is not null))
        {
            // The cast assumes that the selected trait editor's Parent is the field editor that
            // owns it. That field then becomes the watched origin field.
            LoadOriginatingRecordContext(rootRecord, (RecordValueEditor?)selectedTrait?.Parent);
        }

        if (Message?.PrepopulatedRecords is not null)
        {
            foreach (var field in Message.PrepopulatedRecords.OfType<EditRecordMessage.PrepopulatedRelationshipField>())
            {
                // The empty link field that targets the prepopulated record (the one named, else
                // the first of its record type) holds it, as data restored during load (not a
                // pick, which advances the form), and makes it the context record.
                foreach (var linkField in fields)
                {
                    // The ?? falls back to the record-type check only when MatchesTargetField
                    // returns null. A false result rejects this link without checking the type.
                    if (linkField.TraitData is LinkTraitDataEditor { SelectedRecord: null } link
                        && (MatchesTargetField(field, link) ?? await IsMatchingRecordType(field.ValueRecord, link)))
                    {
                        link.SetSelected(field.ValueRecord);
                        linkField.RefreshViewProperties();
                        if (ContextRecord is null)
                        {
                            LoadOriginatingRecordContext(field.ValueRecord, linkField);
                        }
                        break;
                    }
                }

                // Secondary relationships are loaded for every prepopulated record, whether or not
                // an empty link field took it above.
                Logger.LogDebug($"Loading the secondary relationships of {field.ValueRecord.Name} as prepopulation candidates");
                await LoadSecondaryPrepopulationData(field.ValueRecord, fields);
            }
        }

        // As a last resort the first prepopulated record becomes the context record. It gets no
        // origin field, so no link editor is watched for it.
        if (ContextRecord is null && Message?.PrepopulatedRecords?.Count >= 1)
        {
            EditRecordMessage.PrepopulatedRelationshipField prepopulation = Message.PrepopulatedRecords.First();
            LoadOriginatingRecordContext(prepopulation.ValueRecord, null);
        }

        // A header that has already been set is kept. Otherwise an edit gets the edit header, and
        // a new record gets the add header only when it has both a context record and prepopulated
        // records.
        if (_header is null)
        {
            if (IsEdit)
            {
                Header = string.Format(StringResources.EditFormat, FinalRecordType.Name);
            }
            else
            {
                if (ContextRecord is not null && Message?.PrepopulatedRecords?.Count > 0)
                {
                    Header = string.Format(StringResources.EditRecord_AddName, FinalRecordType.Name);
                }
                else
                {
                    Header = string.Format(StringResources.EditRecord_NewName, FinalRecordType.Name);
                }
            }
        }

        // Raised after all the context changes above, so bindings pick up the final context
        // record.
        OnPropertyChanged(nameof(HasContextRecord));
        OnPropertyChanged(nameof(ShowContextRecordButton));
    }

    /// <summary>
    /// Section and column fields of the form, which lay the other fields out; null until the form
    /// has one.
    /// </summary>
    public IList<RecordValueEditor>? Sections { get; private set; }

    public IList<RecordValueEditor>? Columns { get; private set; }

    /// <summary>
    /// Makes the record the form was opened from its context record. The field that links to it
    /// is remembered, so its prefilled value does not count as an unsaved change, and watched, so
    /// the context is dropped when the field points at another record. A null record leaves the
    /// context unset.
    /// </summary>
    private void LoadOriginatingRecordContext(Record? originatingRecord, RecordValueEditor? originField)
    {
        if (originatingRecord is null)
        {
            return;
        }

        ContextRecord = RecordViewModel.Create(originatingRecord, Storage);
        _prePopulatedContextField = originField;
        if (originField?.TraitData is LinkTraitDataEditor linkEditor)
        {
            linkEditor.PropertyChanged += OnContextRecordEditorPropertyChanged;
        }
    }

    private async Task CompleteLoading(IReadOnlyCollection<RecordValueEditor> recordTypeTraitViewModels)
    {
        // Historical data is loaded before the UI-thread pass that builds the field collections.
        await LoadHistoricalData();

        await App.InvokeOnUIAsync(() =>
        {
            lock (this)
            {
                // On a first load every editor is taken as it comes. On a later load, subsections
                // and ordinary fields whose Trait is already present are skipped, while sections
                // and columns are appended without that check.
                var isNew = RecordTraits is null;
                RecordTraits ??= [];
                foreach (var editor in recordTypeTraitViewModels)
                {
                    if (IsSubsection(editor))
                    {
                        // The test is true when SubsectionTraits is null or holds no editor with
                        // this Trait.
                        if (isNew || SubsectionTraits?.All(_ => _.Trait != editor.Trait) != false)
                        {
                            _subsections ??= [];
                            _subsections.Add(editor);
                        }
                    }
                    else
                    {
                        // Only link traits switch on their ValueType. Every other data type maps
                        // to null and falls to the default case as an ordinary field.
                        switch (editor.Trait.DataType == DataType.Link ? editor.Trait.ValueType : null)
                        {
                            case TraitType.Section:
                                Sections ??= [];
                                Sections.Add(editor);
                                break;
                            case TraitType.Column:
                                Columns ??= [];
                                Columns.Add(editor);
                                break;
                            default:
                                if (isNew || RecordTraits.All(_ => _.Trait != editor.Trait))
                                {
                                    editor.Parent = this;
                                    RecordTraits.Add(editor);
                                }

                                break;
                        }
                    }
                }

                // The list is rebuilt as a new collection sorted by Order, so GoNext and GoBack
                // walk the fields in display order.
                RecordTraits = new ObservableCollection<RecordValueEditor>(RecordTraits.OrderBy(_ => _.Order));
            }

            return true;
        });

        // Tab view models are created up front only for required subsections that do not have one
        // yet.
        if (SubsectionTraits is not null)
        {
            foreach (var field in SubsectionTraits)
            {
                if (field.Required && !_subsectionTabViewModels.ContainsKey(field))
                {
                    await CreateSubsectionTabViewModel(field);
                }
            }
        }

        Logger.LogInformation($"Loaded {Name} screen with {recordTypeTraitViewModels.Count} traits");
        OnPropertyChanged(nameof(Icon));
        OnPropertyChanged(nameof(Color));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(FinalRecordType));
        OnPropertyChanged(nameof(IsTaskForm));
        OnPropertyChanged(nameof(IsStyleOverridable));
        // LoadComplete handlers run before Loaded is set to true.
        LoadComplete?.Invoke(this, EventArgs.Empty);
        Loaded = true;
    }

    public async Task GoNext()
    {
        if (RecordTraits is null)
        {
            Logger.LogError("Cannot go next, recordType traits have been cleaned up");
        }
        else
        {
            // When neither Selected nor _lastSelected is in the list, IndexOf gives -1 and the
            // walk starts at index 0.
            int nextField = RecordTraits.IndexOf(Selected ?? _lastSelected);
            if (nextField + 1 < RecordTraits.Count)
            {
                nextField++;
                int firstIndex = nextField;
                // A field is skipped when it is not editable, not visible or not showing. A field
                // with null TraitData is not skipped by the editable test, because the null result
                // is not equal to true.
                while (!RecordTraits[nextField].TraitData?.IsEditable == true ||
                       !RecordTraits[nextField].IsVisible || !RecordTraits[nextField].IsShowing)
                {
                    nextField++;
                    if (nextField >= RecordTraits.Count)
                    {
                        nextField = 0;
                    }

                    if (nextField == firstIndex)
                    {
                        nextField = RecordTraits.IndexOf(Selected);
                        break;
                    }
                }

                // Landing on index 0 after starting past it means the walk wrapped around. For
                // example, with five fields, 2 selected and 3 and 4 hidden, the walk starts at 3
                // and wraps to 0, so it is treated as the end of the form.
                if (nextField == 0 && firstIndex > 0)
                {
                    await AdvanceFromLastField();
                }
                else
                {
                    await SelectIndex(nextField);
                }
            }
            else
            {
                // The selection is already the last field in the list, so the form advances past
                // its end.
                Logger.LogInformation(
                    $"Auto advance has reached the last trait '{Selected?.Trait.Name}' in the recordType '{FinalRecordType?.Name}'");
                await AdvanceFromLastField();
            }
        }
    }

    public async Task GoBack()
    {
        if (RecordTraits is not null)
        {
            // NavigatingPrevious stays true for the whole step back and is cleared on both exit
            // paths.
            NavigatingPrevious = true;
            // With no selection the walk starts from the last field.
            int previousField = (Selected is null) ? RecordTraits.Count : RecordTraits.IndexOf(Selected);
            previousField--;

            var firstScan = previousField;
            if (previousField < 0)
            {
                Logger.LogInformation(
                    $"Auto retreat has reached the first trait '{Selected?.Trait.Name}' in the recordType '{FinalRecordType?.Name}'");
                await RetreatFromFirstField();
                NavigatingPrevious = false;
                return;
            }

            // Unlike GoNext, this walk also skips subsections, and it skips only fields whose
            // editable flag is false, so null TraitData does not cause a skip.
            while (RecordTraits[previousField].TraitData?.IsEditable == false ||
                   !RecordTraits[previousField].IsVisible || !RecordTraits[previousField].IsShowing ||
                   IsSubsection(RecordTraits[previousField]))
            {
                previousField--;
                if (previousField < 0)
                {
                    previousField = RecordTraits.Count - 1;
                }

                if (previousField == firstScan)
                {
                    previousField = RecordTraits.IndexOf(Selected);
                    break;
                }
            }

            // Ending on the last index after starting below it means the walk wrapped. For
            // example, with four fields, 1 selected and 0 hidden, the walk goes 0, then 3, so the
            // form retreats from its first field.
            if (previousField == RecordTraits.Count - 1 && firstScan < RecordTraits.Count - 1)
            {
                await RetreatFromFirstField();
            }
            else
            {
                await SelectIndex(previousField);
            }

            NavigatingPrevious = false;
        }
    }

    private async Task CheckForDirtyData()
    {
        try
        {
            // An autosave runs only if the stopwatch has not started or more than 1000 ms have
            // passed since its last restart, and only when there are changes and a message.
            if ((!_lastAutoSave.IsRunning || _lastAutoSave.ElapsedMilliseconds > 1000) &&
                HasChanges && Message is not null)
            {
                // The stopwatch is restarted before the save so that calls made during the save
                // are throttled. It is restarted again after the save so the next interval counts
                // from when the save finished.
                _lastAutoSave.Restart();
                if (!IsEdit)
                {
                    await SoftSave("").ConfigureAwait(false);
                }
                else
                {
                    Logger.LogDebug("TODO - auto-save temporary record");
                }

                _lastAutoSave.Restart();
            }
        }
        catch (Exception e)
        {
            // Failures are logged and not rethrown, so an autosave never breaks the caller.
            Logger.LogError(e, e.Message);
        }
    }
}
