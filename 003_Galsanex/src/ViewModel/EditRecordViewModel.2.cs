using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis;
using DorneBex.Gis.Proj;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Implementation;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Messaging;
using Galsanex.ViewModel.TemplateTypes;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using DataType = Galsanex.Storage.Model.DataType;

namespace Galsanex.ViewModel;

public partial class EditRecordViewModel : ScreenViewModel<EditRecordMessage>, IRecordEditor, INotifyPropertyChanged
{
    public bool ShowFloatingSaveButton => true;

    private async Task Delete()
    {
        if (Message != null)
        {
            // Both handlers are attached before deleting, and each one detaches both, so a single
            // outcome, deleted or aborted, leaves no handler behind on the record.
            Message.Deleted += OnRecordDeleted;
            Message.DeleteAborted += OnRecordDeleteAborted;
            await Message.Delete();
        }
    }

    void OnRecordDeleteAborted(object sender, EventArgs e)
    {
        RecordViewModel recordViewModel = (RecordViewModel)sender;
        recordViewModel.Deleted -= OnRecordDeleted;
        recordViewModel.DeleteAborted -= OnRecordDeleteAborted;
    }

    async void OnRecordDeleted(object sender, EventArgs e)
    {
        RecordViewModel recordViewModel = (RecordViewModel)sender;
        recordViewModel.Deleted -= OnRecordDeleted;
        recordViewModel.DeleteAborted -= OnRecordDeleteAborted;
        await Hide().ConfigureAwait(false);
    }

    public override bool CanNavigateBack()
    {
        return true;
    }

    public event EventHandler<BackNavigationArgs> PreviewNavigateBack;
    public override async Task OnNavigateBack(BackNavigationArgs args)
    {
        PreviewNavigateBack?.Invoke(this, args);

        if (Message == null)
        {
            Logger.LogInformation("EditRecordViewModel.OnNavigateBack: No message, testing if this is a subsection tab");
            if (IsSubsectionTab)
            {
                // A subsection tab with no message soft-saves from the root record and passes this
                // record id. Back navigation goes ahead only if that save reports success;
                // otherwise it is marked handled.
                if (await FindRootParent().SoftSave(Record.Id))
                {
                    await base.OnNavigateBack(args);
                }
                else
                {
                    args.Handled = true;
                }
            }
            else
            {
                // This is marked handled because the screen closes itself, and only when it is
                // active.
                args.Handled = true;
                Logger.LogInformation("EditRecordViewModel.OnNavigateBack: Is this form active? {IsActive}", IsActive);
                if (IsActive)
                {
                    await Hide();
                }
            }
            return;
        }

        if (IsSoftSaved)
        {
            // The full save and the base navigation run at the same time. The screen hides only if
            // the save task finished without fault and the record still validates.
            await Task.WhenAll(Save().ContinueWith(async t =>
            {
                if (t.IsCompletedSuccessfully && IsValidToSave())
                {
                    await Hide();
                }
            }), base.OnNavigateBack(args));
        }
        else if (SaveFlowActive)
        {
            await base.OnNavigateBack(args);
        }
        else
        {
            // A valid record prompts before leaving. An invalid one leaves without a prompt.
            if (IsValidToSave())
            {
                // Handled only when user gets prompted about saving
                PromptSaveDiscard(args);
            }
            else
            {
                await base.OnNavigateBack(args);
            }
        }
    }

    private void PromptSaveDiscard(BackNavigationArgs args)
    {
        // The navigation is marked handled at once, so it waits for the user's choice in the
        // warning.
        args.Handled = true;
        UserNotification.ShowWarning(
                                     String.Format(StringResources.EditRecord_WantToSavePrompt, FinalRecordType?.Name ?? BaseRecordType.Name),
                                     StringResources.EditRecord_SaveQuestion,
            NotificationAction.ForCommand(SaveCommand, StringResources.Save, true),
            NotificationAction.ForAction(async () =>
            {
                // delete the save record
                if (IsSoftSaved)
                {
                    // "Don't save" removes the auto-saved record and its media before hiding.
                    await DeleteSoftSave();
                }

                await Hide();
            }, StringResources.DontSave, true),
            NotificationAction.NoOp(StringResources.Cancel)
        
        ).SafeFireAndForget();
    }

    private async Task DeleteSoftSave()
    {
        // The record and its media references are removed first, and a single commit then persists
        // both.
        await Storage.RemoveRecord(Record, true);
        await Storage.DereferenceOrDeleteMediaFiles(RecordImageList.Select(i => i.RecordMediaFile).ToList());
        await Storage.CommitAsync();
    }

    public static bool IsSubsection(IRecordValueEditor valueEditor)
    {
        return valueEditor.Trait.IsSubsection();
    }

    private async Task InvalidateAutoSave()
    {
        // An auto-save needs both a base type and a resolved final type. Before a type is chosen
        // nothing is saved.
        if (Message?.BaseRecordType != null && FinalRecordType != null)
        {
            await SaveOnBackgroundTask();
        }
    }

    public void ShowMainTab()
    {
        ShowTab(null).SafeFireAndForget(Logger);
    }

    private Task ShowHistoricalPopup(RecordViewModel result)
    {
        RecordDetailsScreenMessage recordDetailsScreenMessage = new RecordDetailsScreenMessage(result.Record)
        {
            PreventNonModalNavigation = true
        };
        return recordDetailsScreenMessage.Show();
    }

    protected internal async Task Cancel()
    {
        if (CanCancel())
        {
            await Hide();
        }
    }

    bool CanCancel()
    {
        return Message != null;
    }

    private Task ShowContextRecordDetails()
    {
        WorkspaceHostDialogMessage workspaceHostDialogMessage = new WorkspaceHostDialogMessage(ContextRecord.Record, Array.Empty<WorkspaceType>());
        return workspaceHostDialogMessage.Show();
    }

    public void Invalidate()
    {
        // The flag is set on the UI thread because editors may invalidate from background work.
        App.BeginInvokeOnUI(() => HasChangesAfterLoad = true);
    }

    private async Task SaveOnBackgroundTask()
    {
        await Save(false);
    }

    private static bool IsPastDueTime(DateTimeTraitDataEditor dateVm)
    {
        // Fields with a time compare to the current instant. Date-only fields count the current
        // day as past due.
        if (dateVm.SupportsTime)
        {
            return dateVm.Value < DateTimeOffset.Now;
        }

        return dateVm.DateValue <= DateTime.Now;
    }

    public async Task SaveAndCloseAsync()
    {
        if (await Save().ConfigureAwait(false))
        {
            // Hide, the shell save and the context save run in that order. Subsection tabs close
            // alongside them.
            await Task.WhenAll(
                CloseSubSectionTabs(),
                Hide().ContinueWith(t => Shell.SaveAll().ConfigureAwait(false)).ContinueWith(t => ContextRecord.SaveAll().ConfigureAwait(false))
            ).ConfigureAwait(false);
        }
    }

    private EditRecordViewModel FindRootParent()
    {
        var potentialParent = this;
        // This climbs through subsection parents until a record is not presented as a subsection,
        // or its parent is not an editor. Without any parent it returns itself.
        while (potentialParent is
               {
                   PresentAsSubsection: true, SubsectionParent: EditRecordViewModel foundParent
               })
        {
            potentialParent = foundParent;
        }

        return potentialParent;
    }

    internal async Task<bool> Save()
    {
        bool b = await Save(false);
        return b;
    }

    private async Task<bool> Save(bool softSave, string saveTriggerSubsectionRecordId = "", bool parentRecordNameChanged = false)
    {
        // If committing the editors' changes fails, nothing is saved and false is returned.
        if (!await CommitChanges().ConfigureAwait(false))
        {
            return false;
        }

        if (softSave)
        {
            bool completedSuccessfully = await App.BeginInvokeOnUI(() =>
            {
                // A soft save prefixes the name, so "Tree" is stored as "Auto-Save - Tree". The
                // prefix is added again on each soft save.
                Record.Name = $"Auto-Save - {Record.Name}";
                return Shell.TrySaveAsync(null, true);
            }).ConfigureAwait(false);

            await App.BeginInvokeOnUI(() =>
            {
                Saved?.Invoke(this, new HandledEventArgs { Handled = true });
            }).ConfigureAwait(false);
            return completedSuccessfully;
        }

        // Soft save triggers another SOFT save on the root record, we're gonna wipe whole stack
        return await Task.WhenAll(SoftSaveSiblingSubsectionTabs(Record.Id), SoftSaveRootRecord(saveTriggerSubsectionRecordId, parentRecordNameChanged))
            .ContinueWith(a =>
            {
                // only clean up saves if we're not saving all the way up to the root parent, y'know?
                if (a.Result.All(b => b) && saveTriggerSubsectionRecordId == "")
                {
                    // Stacks are cleared only when every sibling and root soft save succeeded and
                    // the save was not triggered by a subsection. A save that climbs to the root
                    // parent keeps them. The outer continuation always yields true, whatever this
                    // returns.
                    return Storage.RecordStacks.Clear(Message?.ReachableParent.Item2, Record) && Storage.FormDataStacks.DiscardStack(Message?.SubsectionParent.Item2, Record);
                }
                return true;
            }).ContinueWith(a => true).ConfigureAwait(false);
    }

    private bool IsValidToSave()
    {
        if (!ValidateTraits())
        {
            Logger.LogWarning(FinalRecordType.Name + " has invalid data and cannot be saved");
            return false;
        }

        // With no subsection tabs, only this form's own fields decide validity.
        if (_subsectionTabViewModels.Count <= 0)
        {
            return true;
        }

        foreach (KeyValuePair<RecordValueEditor, ViewModelBase> valueTuple in _subsectionTabViewModels)
        {
            if (valueTuple.Value is EditRecordViewModel subSectionVm)
            {
                // Conditionally hidden subsections are skipped, so their invalid data does not
                // block the save.
                if (valueTuple.Key.IsConditionallyHidden)
                {
                    Logger.LogWarning("Subsection is conditionally hidden so will not be validated");
                }
                else
                {
                    if (!subSectionVm.ValidateTraits())
                    {
                        Logger.LogWarning("Subsection tab " + subSectionVm.FinalRecordType.Name +
                                          " is in an invalid state and cannot be saved");
                        return false;
                    }
                }
            }
        }

        return true;
    }

    bool UpdateRecordName()
    {
        string originalName = Record.Name;
        string recordName = GetRecordName(this).TrimEnd();
        // The parent's name is added only when the computed name is just the form type name,
        // compared without regard to case.
        if (PresentAsSubsection && recordName.ToLowerInvariant() == FinalRecordType.Name.ToLowerInvariant())
        {
            string parentName = Message.SubsectionParent.Item2.GetRecordName(Message.SubsectionParent.Item2);
            if (parentName != null)
            {
                // A long parent name keeps only the part before its first " - ". For example,
                // "Site Alpha North - Tree" is longer than 15 characters and has " - " at index
                // 16, so it becomes "Site Alpha North".
                if (parentName.Length > 15 && parentName.IndexOf(" - ", StringComparison.Ordinal) > 5)
                {
                    parentName = parentName[..parentName.IndexOf(" - ", StringComparison.Ordinal)];
                }

                Record.Name = parentName + " - " + recordName;
            }
            else
            {
                Record.Name = recordName;
            }
        }
        else
        {
            Record.Name = recordName;
        }

        // Returns true only when the stored name actually changed.
        return originalName != Record.Name;
    }

    // Necessary to prevent main workspace and dialogs from closing
    // PreventNonModalNavigation doesn't stop subsection tab closures
    public event EventHandler<HandledEventArgs> Saved;

    public string GetRecordName(IRecordEditor host)
    {
        if (PresentAsSubsection || Message?.SubsectionParent.Item2 != null)
        {
            // A subsection whose label fields are all blank is named after its form type.
            if (RecordTraits.All(f => f.RecordTypeTrait.IsLabel == false || String.IsNullOrWhiteSpace(f.TraitData.DisplayValue)))
                return FinalRecordType.Name;

        }

        // With no fields no name can be computed, and callers get null.
        if (host.RecordTraits.Count == 0)
        {
            Logger.LogError("No Form Traits found to create record name");
            return null;
        }

        return RecordTypeExtensions.ComputeRecordName(host.RecordTraits.Select(t => t.TraitData));
    }

    private async Task AdvanceFromLastField()
    {
        if (IsSubsectionTab)
        {
            await SelectIndex(-1);
            return;
        }

        ShowMainTab();
    }

    private async Task SelectIndex(int index)
    {
        // Indexes out of range, including -1, select nothing.
        if (index >= 0 && index < RecordTraits.Count)
        {
            await RecordTraits[index].SelectCommand.ExecuteAsync();
        }
    }

    private async Task RetreatFromFirstField()
    {
        // Moving back from the first field of a subsection tab shows that tab in the parent and
        // focuses its last field.
        if (IsSubsectionTab && Message.SubsectionParent.Item2 is EditRecordViewModel parentViewModel &&
            parentViewModel._subsectionTabViewModels[Message.SubsectionParent.Item1] is EditRecordViewModel
                priorTabViewModel)
        {
            await parentViewModel.ShowSubsection(Message.SubsectionParent.Item1);
            priorTabViewModel.FocusLastField();
        }
        else
        {
            await SelectIndex(0);
        }
    }

    private async Task SelectLastField()
    {
        if (RecordTraits == null || RecordTraits.Count == 0)
        {
            return;
        }

        int lastVisible = RecordTraits.Count - 1;
        // This scans backward over the same kinds of field that GoNext skips. If every field is
        // skipped, nothing is selected.
        while (lastVisible >= 0 &&
               (RecordTraits[lastVisible].TraitData?.IsEditable == false ||
                !RecordTraits[lastVisible].IsVisible ||
                !RecordTraits[lastVisible].IsShowing || IsSubsection(RecordTraits[lastVisible])))
        {
            lastVisible--;
        }

        if (lastVisible >= 0)
        {
            await SelectIndex(lastVisible);
        }
    }

    private async Task GoPrevious()
    {
        int index = RecordTraits.ToList().FindIndex(a => a.IsFocused);
        while (index >= 1 && (!RecordTraits[index].TraitData.IsEditable ||
                              (!RecordTraits[index].IsVisible || !RecordTraits[index].IsShowing ||
                               IsSubsection(RecordTraits[index]))))
        {
            if (index == 0 && IsSubsectionTab && Message.SubsectionParent.Item2 is EditRecordViewModel parentTab &&
                parentTab.RecordTraits.Any())
            {
                await parentTab.ShowSubsection(Message.SubsectionParent.Item1);
                break;
            }

            index--;
        }

        // Subsection tabs do not select a field here.
        if (!IsSubsectionTab)
        {
            await SelectIndex(index);
        }
    }

    public void OnPreviewShutdownAction(ShuttingDownMessage shuttingDownMessage)
    {
        // A screen with no message or no fields stops listening for shutdown and never blocks it.
        if (Message == null || RecordTraits == null)
        {
            ShuttingDownMessage.Unregister(this);
            return;
        }

        if (HasChangesAfterLoad)
        {
            Logger.LogWarning("New " + (FinalRecordType?.Name) +
                              " is preventing shutdown because of un-saved changes");
            // Unsaved changes made after loading cancel the shutdown.
            shuttingDownMessage.PreventShutDown = HasChangesAfterLoad;
        }
    }

    public override async Task OnAppearing(EditRecordMessage message)
    {
        FilteredRecordTraits = RecordTraits;
        if (_userAccessBannerNotification != null)
        {
            _ = _userAccessBannerNotification?.CloseNotification();
            _userAccessBannerNotification = null;
        }

        await base.OnAppearing(message);
    }

    public override Task OnDisappearing(EditRecordMessage message, CancelEventArgs cancelEventArgs)
    {
        if (_userAccessBannerNotification != null)
        {
            _userAccessBannerNotification?.Dismiss();
            _userAccessBannerNotification = null;
        }

        Disappearing = true;
        Storage.SyncingPaused = false;
        return base.OnDisappearing(message, cancelEventArgs);
    }

    public override async Task OnAppeared(EditRecordMessage message)
    {
        await base.OnAppeared(message);

        if (message.Type == ScreenRequestType.Popup)
        {
            // Only popups listen for other screen requests, so they can return to the main tab.
            ScreenChangerHub.PreviewShowScreenRequested += OnShowScreenRequest;
        }
    }

    private async Task Load(EditRecordMessage message)
    {
        // The name is read once because the message may change while loading.
        string messageName = message.Name; // cache this cause the message might change asynchronously
        if (!String.IsNullOrEmpty(message.Name))
        {
            // clean subsection names
            if (messageName.Contains(" - "))
            {
                // Only the text after the last " - " is kept, so "Plot 4 - Tree" becomes "Tree".
                messageName = messageName[(messageName.LastIndexOf(" - ", StringComparison.Ordinal) + 3)..];
            }

            if (messageName.StartsWith("Copy of "))
            {
                // "Copy of " is 8 characters long.
                messageName = messageName[8..];
            }

            FormLoading = true;
            int startIndex = messageName.IndexOf("(", StringComparison.Ordinal);
            // An opening parenthesis with text after it ends the loading state early.
            if (startIndex > -1 && startIndex < messageName.Length - 1)
            {
                // if the message has a date in parens, it is a copy, so we need to clean that up
                FormLoading = false;
            }
        }

        if (message.Type == ScreenRequestType.Reshow)
        {
            await SetupReShow(IsEdit);
        }

        if (message.CreateNew == true)
        {
            await LoadNewRecord(message.IsReshow);
        }
        else
        {
            await Task.Yield();
            long lastId = -1;
            try
            {
                await FinishLoad(message.FinalRecordType);
            }
            catch (Exception e)
            {
                if (lastId == message.Record.Id)
                {
                    Logger.LogError(e, "EditRecordViewModel Load Error: " + e.Message);
                    await UserNotification.ShowError(StringResources.EditRecord_LoadValueError);
                }

                // Any load failure closes the screen.
                await Hide();
                return;
            }

            lastId = message.Record.Id;

            if (message.Record.Id == lastId)
            {
                // When the screen is inactive, it is made active for one yield and then set back.
                bool isActive = IsActive;
                if (!isActive)
                {
                    IsActive = true;
                }

                await Task.Yield();
                if (!isActive)
                {
                    IsActive = false;
                }
            }
        }

        FormLoading = false;

        string newName = GetRecordName(this);

        // A null or empty computed name leaves the current title in place.
        if (!String.IsNullOrEmpty(newName))
        {
            Name = newName;
            _name = Name;
        }

        FormLoading = false;
        Loaded = true;
        base.Invalidate();
    }

    private async Task SetupReShow(bool isEdit)
    {
        Loaded = false;

        // The screen is deactivated and yields once before its editors are rebuilt.
        if (IsActive)
        {
            IsActive = false;
            base.Invalidate();
            await Task.Yield();
        }

        InitializeTraitEditors();
        Subsections.Clear();
        SubsectionGroups.Clear();
        _subsectionTabViewModels.Clear();
        // Images are disposed before the list is cleared, because clearing alone would not release
        // them.
        if (_recordImageList is { Count: > 0 })
        {
            foreach (ImageDisplayData visual in _recordImageList)
            {
                visual?.Dispose();
            }
            _recordImageList.Clear();
        }
    }

    private async Task LoadForm()
    {
        Loaded = false;

        // With no base type, the choice starts from the root record types.
        var recordTypes = BaseRecordType == null ? (await Storage.GetRootRecordTypes()).ToList() : await Storage.GetChildRecordTypes(BaseRecordType, false);

        RecordType childRecordType = null;
        if (recordTypes.Count == 0)
        {
            childRecordType = BaseRecordType;
        }
        else if (recordTypes.Count == 1 || recordTypes.Count(t => t.IsSubsection == false) == 1)
        {
            RecordType onlyChild = recordTypes.Count == 1 ? recordTypes.First() : recordTypes.First(t => t.IsSubsection == false);
            recordTypes = await Storage.GetChildRecordTypes(onlyChild, false);
            if (recordTypes.Count == 0)
            {
                childRecordType = onlyChild;
            }
            else if (recordTypes.Count == 1)
            {
                childRecordType = recordTypes.First();
            }
        }

        // When no type resolves, the user picks one. An invalid dialog result, or a cancel while
        // editing, closes the screen.
        if (childRecordType == null)
        {
            RecordTypeSelectorMessage dialog = new RecordTypeSelectorMessage(recordTypes, false)
            {
                TypeName = BaseRecordType?.Name,
                IncludeSubsectionForms = BaseRecordType?.IsSubsection ?? false
            };
            dialog.AfterHidden(async m =>
            {
                if (!m.IsValid)
                {
                    await Hide();
                }
                else
                {
                    if (dialog.SelectedType != null)
                    {
                        await FinishLoad(dialog.SelectedType);
                    }
                    else if (IsEdit)
                    {
                        // empty results if user cancels out of reselect
                        await Hide();
                    }
                }
            });

            await dialog.Show().ConfigureAwait(false);
        }
        else
        {
            await FinishLoad(childRecordType);
        }
    }

    internal async Task FinishLoad(RecordType finalRecordType)
    {
        if (IsEdit)
        {
            if (string.IsNullOrEmpty(Record.Name))
            {
                Name = String.Format(StringResources.EditFormat, finalRecordType.Name + " " + Record.Date.ToString("g"));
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

        // Without a message, the chosen type is kept in the base type field.
        if (Message != null)
        {
            Message.FinalRecordType = finalRecordType;
        }
        else
        {
            _baseRecordType = finalRecordType;
        }

        Record.RecordType = finalRecordType;

        OnPropertyChanged(nameof(IsStyleOverridable));
        OnPropertyChanged(nameof(Color));

        // Building the editors clears the old collections. Context loads next, and the new fields
        // are added last.
        List<RecordValueEditor> recordTypeTraitViewModels = await GetRecordTypeTraitViewModels(finalRecordType);
        await FinishLoadContext(recordTypeTraitViewModels);
        await FinishLoadRecordTypeTraits(recordTypeTraitViewModels);
    }

    private async Task FinishLoadRecordTypeTraits(IReadOnlyCollection<RecordValueEditor> recordTypeTraitViewModels)
    {
        // Fields marked to hide in subsections are dropped before they are shown.
        if (PresentAsSubsection)
        {
            recordTypeTraitViewModels = recordTypeTraitViewModels.Where(t => t.RecordTypeTrait.HideInSubsection == false).ToList();
        }

        RecordTraits.AddRange(recordTypeTraitViewModels);

        foreach (RecordValueEditor valueEditor in recordTypeTraitViewModels)
        {
            // The handler is removed before it is added, so reloading does not attach it twice.
            valueEditor.PropertyChanged -= EditValueChanged;
            valueEditor.PropertyChanged += EditValueChanged;
            if (valueEditor.TraitData is LinkTraitDataEditor linkTrait)
            {
                linkTrait.Invalidate();
            }
        }

        await LoadSecondaryPrepopulationData(ContextRecord.Record, recordTypeTraitViewModels);

        if (HasCalculations)
        {
            Invalidate();
        }
    }

    private async Task FinishLoadContext(ICollection<RecordValueEditor> fields)
    {
        if (!PresentAsSubsection)
        {
            FilteredRecordTraits = fields.ToList();

            await LoadHistoricalData().ConfigureAwait(false);
        }
    }

    private async Task LoadHistoricalData()
    {
        Record record = Record;

        var children = await Storage.GetChildRecords(record, true);
        await ContextRecord.Refresh();

        App.BeginInvokeOnUI(() =>
        {
            // The history flag needs more than one child record.
            HasHistory = children.Count > 1;
            
        });
    }

    private async Task<List<RecordValueEditor>> GetRecordTypeTraitViewModels(RecordType recordType)
    {
        var formTraits = new List<RecordValueEditor>();
        var recordTypeTraitViewModels = new List<RecordValueEditor>();
        TraitTemplateBuilder builder = new TraitTemplateBuilder(Storage, App, this);
        foreach (RecordTypeTrait recordTypeTrait in await recordType.GetTraitsForForm())
        {
            // Junction media fields are left out of subsections.
            if (recordTypeTrait.Trait.IsJunctionMedia() && PresentAsSubsection)
            {
                continue;
            }

            // templates all have a name
            TraitTemplateViewModel traitTemplate = new TraitTemplateViewModel(builder, recordTypeTrait);

            RecordValueEditor valueEditor =
                await TemplateValueEditFormFactory.CreateAsync(traitTemplate, App, Storage, this);
            recordTypeTraitViewModels.Add(valueEditor);

            if (EvaluateRecordTypeTraitSecurity(recordTypeTrait))
            {
                formTraits.Add(valueEditor);
            }

            if (valueEditor.TraitData is LinkTraitDataEditor linkTrait)
            {
                linkTrait.ShouldWriteToLinkedRecordAsk = recordType?.SaveContextOnSave == true;
            }
        }

        // Old fields are cleared only after the new editors exist.
        RecordTraits.Clear();
        Subsections.Clear();
        SubsectionGroups.Clear();
        _subsectionTabViewModels.Clear();

        return recordTypeTraitViewModels;
    }

    private async Task LoadSecondaryPrepopulationData(Record originatingContext, IEnumerable<RecordValueEditor> fields)
    {
        foreach (RecordValueEditor fieldData in fields.Where(t =>
                     t.Trait.DataType == DataType.Link))
        {
            if (fieldData.TraitData is LinkTraitDataEditor linkTraitData)
            {
                await LoadSecondaryPrepopulationData(originatingContext, linkTraitData);
            }
        }
    }

    private async Task<(TraitDataEditor prepopContextModified, Record prepopChildRecord)>
        LoadPrepopulatedData(RecordValueEditor currentField)
    {
        TryPrepopulateNameField(currentField);

        TryPrepopulateGeoSpatialData(currentField);

        var prepopChildRecord = await TryPrepopulateRelationshipField(currentField);
        return prepopChildRecord;
    }

    private async Task<(TraitDataEditor, Record)> TryPrepopulateRelationshipField(RecordValueEditor currentField)
    {
        // For multi-child types, the parent id is pointed at this record for the query and
        // restored at the end.
        var saveFoundRecordParentId = Record.ParentId;
        Record saveFoundRecord = null;
        TraitDataEditor modifiedContext = null;
        
        if (Record.RecordType is { CanPrepopulate: true } && currentField.TraitData is LinkTraitDataEditor linkTraitData)
        {
            if (Record.RecordType.IsMultiChild)
            {
                Record.ParentId = Record.Id;
            }

            var lastChildRecords = await Storage.Query<Record>(rec => rec.ParentId == Record.ParentId && rec.Id != Record.Id &&
                                                               rec.Root == false &&
                                                               rec.RecordType.ShowInList && rec.IsDeleted == false).ConfigureAwait(false);
            // The most recent sibling is chosen by date.
            var lastChildRecord = lastChildRecords.Any()
                ? lastChildRecords.OrderByDescending(r => r.Date).First()
                : null;

            var prepPvm = Record.RecordType.Prepopulate.FirstOrDefault(p => p.Trait.Id == currentField.Trait.Id);

            // The first sibling with a matching related record wins, and the loop breaks after it.
            foreach (var childRecord in lastChildRecords)
            {
                var relatedValue = childRecord.RecordValues.FirstOrDefault(a => prepPvm != null && a.Trait.Id == prepPvm.RecordType.Trait.Id);
                if (relatedValue != null)
                {
                    var recordMatch = await Storage.Query<Record>(r => r.Id == relatedValue.Value).ConfigureAwait(false);
                    if (recordMatch.Any())
                    {
                        linkTraitData.SelectedRecord = recordMatch.FirstOrDefault();

                        currentField.RefreshViewProperties();
                        modifiedContext = currentField.TraitData;
                        saveFoundRecord = recordMatch.First();
                        saveFoundRecordParentId = saveFoundRecord.ParentId;

                        var traitsForForm = await saveFoundRecord.GetValueTuples();
                        if (saveFoundRecord.RecordType.IsContextForm)
                        {
                            var linkType = Record.RecordType.RecordTypeTraits.FirstOrDefault(
                                ft => ft.Trait.Id == linkTraitData.RecordTypeTrait.Trait.Id)?.LinkTarget;
                            if (linkType != null)
                            {
                                foreach (var fieldType in linkType.GetInheritableTRaitsFromContextRecord())
                                {
                                    var trait =
                                        traitsForForm.FirstOrDefault(recType =>
                                            recType.Item2.Id == fieldType.TraitId);

                                    // A missing trait yields a default tuple with a null value,
                                    // which is skipped.
                                    var recordValue = trait.Item1;
                                    if (recordValue == null)
                                    {
                                        continue;
                                    }

                                    RecordValueEditor editor =
                                        RecordTraits.FirstOrDefault(a => a.TraitData.TraitId == fieldType.Id);

                                    if (editor?.TraitData is LinkTraitDataEditor envLink)
                                    {
                                        envLink.ExistingIdToLoad = recordValue.Value;
                                        envLink.Invalidate();
                                    }

                                    editor?.RefreshViewProperties();
                                }
                            }
                        }
                        else
                        {
                            foreach ((RecordValue, Trait) thing in traitsForForm)
                            {
                                RecordValue recordValue = thing.Item1;
                                if (recordValue?.Value == null)
                                {
                                    continue;
                                }

                                RecordValueEditor editor =
                                    RecordTraits.FirstOrDefault(a => a.TraitData.TraitId == thing.Item2.Id);

                                editor?.RefreshViewProperties();
                            }
                        }

                        break;
                    }
                }
            }

            if (Record.RecordType.IsMultiChild)
            {
                Record.ParentId = saveFoundRecordParentId;
            }
        }

        return (modifiedContext, saveFoundRecord);
    }
}
