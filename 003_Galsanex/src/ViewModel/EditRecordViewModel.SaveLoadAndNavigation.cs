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
using Galsanex.Storage.Model.Query;

namespace Galsanex.ViewModel;

public partial class EditRecordViewModel : ScreenViewModel<EditRecordMessage>, IRecordEditor, INotifyPropertyChanged
{
    public bool ShowFloatingSaveButton => true;

    private async Task Delete()
    {
        if (Message != null)
        {
            // The deletion prompt runs on a snapshot of the record, whose deleted and aborted
            // outcomes detach both handlers again.
            await DeleteRecordAsync();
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
            // the save succeeded and the record still validates; it then closes itself, so the
            // navigation is marked handled. A failed save keeps the screen open.
            await Task.WhenAll(Save().ContinueWith(async t =>
            {
                if (t.IsCompletedSuccessfully && t.Result && IsValidToSave())
                {
                    args.Handled = true;
                    await Hide();
                }
                else if (t.IsCompletedSuccessfully && !t.Result)
                {
                    args.Handled = true;
                }
            }).Unwrap(), base.OnNavigateBack(args));
        }
        else if (_savingTask != null)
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
        // The soft-saved field data and record are removed, if the license allows it.
        await DeleteSoftSavedRecordIfFoundAsync();
    }

    public static bool IsSubsection(IRecordValueEditor valueEditor)
    {
        return valueEditor.Trait.IsSubsection();
    }

    private async Task InvalidateAutoSave()
    {
        // An auto-save needs both a base type and a resolved final type. Before a type is chosen
        // nothing is saved.
        if (Message?.RecordType != null && FinalRecordType != null)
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
        // Raised on the UI thread because editors may invalidate from background work; the
        // style-dependent values and the change state are read again.
        App.BeginInvokeOnUI(() =>
        {
            OnPropertyChanged(nameof(StyleData));
            OnPropertyChanged(nameof(Color));
            OnPropertyChanged(nameof(Icon));
            OnPropertyChanged(nameof(HasChangesAfterLoad));
        });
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
            // The screen hides and its subsection tabs close alongside it.
            await Task.WhenAll(
                CloseSubSectionTabs(),
                Hide()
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
        return await Save(false);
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
            bool completedSuccessfully = await App.InvokeOnUIAsync(() =>
            {
                // A soft save prefixes the name, so "Tree" is stored as "Auto-Save - Tree". The
                // prefix is added again on each soft save.
                Record.Name = $"Auto-Save - {Record.Name}";
                return SaveRecordToStorage();
            }).ConfigureAwait(false);

            await App.InvokeOnUIAsync(() =>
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
                    // Every sibling and root save succeeded and the save was not triggered by a
                    // subsection: the saved record is the one now shown. The outer continuation
                    // always yields true, whatever this returns.
                    OnPropertyChanged(nameof(HasChanges));
                    return true;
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
            await parentViewModel.ShowTab(Message.SubsectionParent.Item1);
            await priorTabViewModel.SelectLastField();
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
        int index = RecordTraits.ToList().FindIndex(a => a.IsFocused) - 1;
        while (index >= 1 && (!RecordTraits[index].TraitData.IsEditable ||
                              (!RecordTraits[index].IsVisible || !RecordTraits[index].IsShowing ||
                               IsSubsection(RecordTraits[index]))))
        {
            if (index == 0 && IsSubsectionTab && Message.SubsectionParent.Item2 is EditRecordViewModel parentTab &&
                parentTab.RecordTraits.Any())
            {
                await parentTab.ShowTab(Message.SubsectionParent.Item1);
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
            _userAccessBannerNotification?.Dismiss();
            _userAccessBannerNotification = null;
        }

        await base.OnAppearing(message);

        // The form is loaded when it is first shown; when it reappears (after a popup or a
        // screen over it closes) it keeps the fields and values it holds.
        if (!message.IsReshow)
        {
            await LoadScreen(message);
        }
    }

    public override Task OnDisappearing(EditRecordMessage message, CancelEventArgs cancelEventArgs)
    {
        if (_userAccessBannerNotification != null)
        {
            _userAccessBannerNotification?.Dismiss();
            _userAccessBannerNotification = null;
        }

        Disappearing = true;
        IsActive = false;
        Storage.SyncingPaused = false;
        return base.OnDisappearing(message, cancelEventArgs);
    }

    public override async Task OnAppeared(EditRecordMessage message)
    {
        await base.OnAppeared(message);
        IsActive = true;

        if (message.Type == ScreenRequestType.Popup)
        {
            // Only popups listen for other screen requests, so they can return to the main tab.
            ScreenChangerHub.PreviewShowScreenRequested += OnShowScreenRequest;
        }
    }

    private async Task Load(EditRecordMessage message)
    {
        // The name is read once because the message may change while loading.
        string messageName = message.SavedRecord?.Name; // cache this cause the message might change asynchronously
        if (!String.IsNullOrEmpty(messageName))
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

        if (!message.IsEdit)
        {
            await LoadNewRecord(message.IsReshow);
        }
        else
        {
            await Task.Yield();
            string? lastId = null;
            try
            {
                // The record to edit is taken from the message and its form is loaded.
                await PrivateLoad(message);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "EditRecordViewModel Load Error: " + e.Message);
                await UserNotification.ShowError(StringResources.EditRecord_LoadValueError, StringResources.EditRecord_LoadFailed);

                // Any load failure closes the screen.
                await Hide();
                return;
            }

            lastId = message.SavedRecord?.Id;

            if (message.SavedRecord?.Id == lastId)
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
        OnPropertyChanged(string.Empty);
    }

    private async Task SetupReShow(bool isEdit)
    {
        Loaded = false;

        // The screen is deactivated and yields once before its editors are rebuilt.
        if (IsActive)
        {
            IsActive = false;
            OnPropertyChanged(string.Empty);
            await Task.Yield();
        }

        InitializeTraitEditors();
        _subsections = null;
        _formTabs = null;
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
                if (m.Selected is null)
                {
                    await Hide();
                }
                else
                {
                    if (dialog.Selected != null)
                    {
                        await FinishLoad(dialog.Selected);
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
            recordTypeTraitViewModels = recordTypeTraitViewModels.Where(t => t.RecordTypeTrait.Hidden == false).ToList();
        }

        // Set through the property, as the sorted copy is: the displayed fields, the tabs and the fields' handlers follow it.
        await App.InvokeOnUIAsync(() => RecordTraits = new System.Collections.ObjectModel.ObservableCollection<RecordValueEditor>(RecordTraits.Concat(recordTypeTraitViewModels)));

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

        // The name, the captured geometry and the related records the form was opened with are
        // filled in before the context record's relationships.
        await LoadPrepopulatedFields(recordTypeTraitViewModels.ToList());
        await LoadSecondaryPrepopulationData(ContextRecord?.Record, recordTypeTraitViewModels);

        if (Conditions?.Count > 0)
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
        Record record = Record.ToImmutableObject();

        var children = await Storage.GetChildRecords(record, true);
        // A new record opened from no other record has no context to refresh.
        await (ContextRecord?.Refresh() ?? Task.CompletedTask);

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
        foreach (RecordTypeTrait recordTypeTrait in await Storage.GetRecordTypeTraits(recordType))
        {
            // Attachment fields are left out of subsections.
            if (recordTypeTrait.Trait.DataType == DataType.Attachment && PresentAsSubsection)
            {
                continue;
            }

            // Each field edits the record's stored value for its trait, when there is one.
            RecordValueEditor valueEditor = new RecordValueEditor(recordTypeTrait, Record, Storage, AppSettings,
                _loggerFactory.CreateLogger<RecordValueEditor>(), this);
            await valueEditor.Load(await GetExistingTraitData(recordTypeTrait));
            recordTypeTraitViewModels.Add(valueEditor);

            if (!recordTypeTrait.Hidden)
            {
                formTraits.Add(valueEditor);
            }
        }

        // Old fields are cleared only after the new editors exist.
        RecordTraits.Clear();
        _subsections = null;
        _formTabs = null;
        _subsectionTabViewModels.Clear();

        return recordTypeTraitViewModels;
    }

    private async Task LoadSecondaryPrepopulationData(Record? originatingContext, IEnumerable<RecordValueEditor> fields)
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

    /// <summary>
    /// Fills an empty link field with a record that the originating record links to, when that
    /// record is of the field's target type.
    /// </summary>
    private async Task LoadSecondaryPrepopulationData(Record? originatingContext, LinkTraitDataEditor linkTraitData)
    {
        if (originatingContext == null || linkTraitData.SelectedRecord != null)
        {
            return;
        }

        var originatingData = await originatingContext.FetchTraitData();
        foreach (var link in originatingData.Values.OfType<LinkTraitData>())
        {
            if (link.TargetRecord == null)
            {
                await link.FetchTargetRecord();
            }

            if (await IsMatchingRecordType(link.TargetRecord, linkTraitData))
            {
                linkTraitData.SelectedRecord = RecordViewModel.Create(link.TargetRecord!, Storage);
                return;
            }
        }
    }

    private async Task<(TraitDataEditor prepopContextModified, Record prepopChildRecord)>
        LoadPrepopulatedData(RecordValueEditor currentField)
    {
        TryPrepopulateNameField(currentField);

        TryPrepopulateGeoSpatialData(currentField);

        return await TryPrepopulateRelationshipField(currentField);
    }

    /// <summary>
    /// A link field whose default value strategy is Retained starts with the record that the
    /// newest record of the same record type links to in that field. Returns the field and that
    /// record, or nulls when nothing was filled.
    /// </summary>
    private async Task<(TraitDataEditor, Record)> TryPrepopulateRelationshipField(RecordValueEditor currentField)
    {
        if (currentField.TraitData is not LinkTraitDataEditor { SelectedRecord: null } linkTraitData
            || currentField.RecordTypeTrait.GetDefaultValueMetaData()?.Strategy != DefaultValueStrategy.Retained)
        {
            return (null, null);
        }

        var lastRecords = await Storage.SearchRecords(new RecordQuery
        {
            RecordTypeFilters = [currentField.RecordTypeTrait.RecordTypeId],
            Limit = 1,
            SortOption = SortOption.Updated,
            Descending = true
        }).ConfigureAwait(false);
        if (lastRecords.FirstOrDefault() is not { } lastRecord)
        {
            return (null, null);
        }

        var lastRecordData = await lastRecord.FetchTraitData().ConfigureAwait(false);
        var link = lastRecordData.Values.OfType<LinkTraitData>().FirstOrDefault(l => l.TraitId == currentField.Trait.Id);
        if (link is { TargetRecord: null })
        {
            await link.FetchTargetRecord();
        }

        if (link?.TargetRecord is not { } targetRecord)
        {
            return (null, null);
        }

        linkTraitData.SelectedRecord = RecordViewModel.Create(targetRecord, Storage);
        currentField.RefreshViewProperties();
        return (currentField.TraitData, targetRecord);
    }

    /// <summary>
    /// Commits every field's editor into the record; a field that fails to commit stops the save.
    /// </summary>
    private async Task<bool> CommitChanges()
    {
        if (RecordTraits == null)
        {
            return false;
        }

        try
        {
            foreach (var field in RecordTraits)
            {
                await field.Commit();
            }

            return true;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to commit the fields of {RecordType}", FinalRecordType?.Name);
            return false;
        }
    }

    /// <summary>
    /// Writes the record: inserted when storage does not hold it yet, otherwise updated.
    /// </summary>
    private async Task<bool> SaveRecordToStorage()
    {
        // One save at a time: the auto-save a field selection starts runs beside the Save button's,
        // and each finds the record the one before inserted and writes the values committed by then.
        await _saveSemaphore.WaitAsync();
        try
        {
            var record = Record.ToImmutableObject();
            if (await Record.ExistInDatabase(Storage) == true)
            {
                await Storage.Update(record);
            }
            else
            {
                await Storage.Insert(record);
            }

            // Whoever showed the form reads the stored record from its message.
            if (Message != null)
            {
                Message.SavedRecord = record;
            }

            return true;
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    /// <summary>
    /// Soft saves the forms open in this form's subsection tabs.
    /// </summary>
    private async Task<bool> SoftSaveSiblingSubsectionTabs(string saveTriggerSubsectionRecordId)
    {
        var results = await Task.WhenAll(_subsectionTabViewModels.Values.OfType<EditRecordViewModel>()
            .Select(tab => tab.SoftSave(saveTriggerSubsectionRecordId)));
        return results.All(saved => saved);
    }

    /// <summary>
    /// A form shown inside another saves through the root form; the root form writes its record
    /// under its computed name.
    /// </summary>
    private async Task<bool> SoftSaveRootRecord(string saveTriggerSubsectionRecordId, bool parentRecordNameChanged)
    {
        var root = FindRootParent();
        if (root != this)
        {
            return await root.SoftSave(string.IsNullOrEmpty(saveTriggerSubsectionRecordId) ? Record.Id : saveTriggerSubsectionRecordId);
        }

        UpdateRecordName();
        var saved = await SaveRecordToStorage();

        // Those waiting for the record to be stored (recurring copies, bulk-added links) add their work to the event.
        var savedArgs = new HandledEventArgs { Handled = true };
        await App.InvokeOnUIAsync(() => Saved?.Invoke(this, savedArgs)).ConfigureAwait(false);
        if (savedArgs.HandlingTask != null)
        {
            await savedArgs.HandlingTask.ConfigureAwait(false);
        }

        return saved;
    }

    /// <summary>
    /// Hides the forms open in this form's subsection tabs and forgets them.
    /// </summary>
    private async Task CloseSubSectionTabs()
    {
        foreach (var tab in _subsectionTabViewModels.Values.OfType<EditRecordViewModel>().ToList())
        {
            await tab.Hide();
        }

        _subsectionTabViewModels.Clear();
    }

    private List<ImageDisplayData>? _recordImageList;
    private bool _formLoading;
    private bool _isActive;
    private bool _hasHistory;
    private IList<RecordValueEditor>? _filteredRecordTraits;

    /// <summary>
    /// True while the screen is shown; set when it has appeared and cleared when it disappears.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    /// <summary>
    /// True while the form of a record is being loaded.
    /// </summary>
    public bool FormLoading
    {
        get => _formLoading;
        private set => SetProperty(ref _formLoading, value);
    }

    /// <summary>
    /// True when the record has more than one child record to show as history.
    /// </summary>
    public bool HasHistory
    {
        get => _hasHistory;
        private set => SetProperty(ref _hasHistory, value);
    }

    /// <summary>
    /// The fields the form lists; all fields unless the form is shown as a subsection.
    /// </summary>
    public IList<RecordValueEditor>? FilteredRecordTraits
    {
        get => _filteredRecordTraits;
        private set => SetProperty(ref _filteredRecordTraits, value);
    }

    /// <summary>
    /// True when this screen is shown as one of its parent form's subsection tabs.
    /// </summary>
    private bool IsSubsectionTab => Message?.SubsectionParent.Item2 is { } parent && parent._subsectionTabViewModels.ContainsValue(this);

    /// <summary>
    /// Empties the fields, so a reshown form builds its editors again.
    /// </summary>
    private void InitializeTraitEditors() => RecordTraits = [];

    /// <summary>
    /// A field whose value editor was replaced changes what the form holds.
    /// </summary>
    private void EditValueChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RecordValueEditor.TraitData))
        {
            OnPropertyChanged(nameof(HasChangesAfterLoad));
        }
    }
}
