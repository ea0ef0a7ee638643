/*
 * Edits the entries of a selectable-list trait. OnLoadForEdit loads up to 1000 stored items and
 * keeps them as a snapshot. The user can then add items by typing, through the color menu or by
 * importing a .txt or .csv file, and can rename, recolor, delete or mark defaults; items stay in
 * natural text order and a change flag is tracked. Sibling edit controls reached through
 * Parent.EditControls supply the color toggle and the default-value strategy. CommitChanges can
 * abort the save, and AfterSave diffs the list against the snapshot to update, insert and delete
 * stored items.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.ViewModel.RecordTypeDesign;

public class SelectableListConfigurationControl : EditControlViewModel
{
    private RelayCommand? _addCommand;
    private string? _addText;
    private AsyncRelayCommand? _deleteCommand;
    private AsyncRelayCommand? _importCommand;
    private AsyncRelayCommand? _renameCommand;
    /// <summary>
    /// Local color flag; the IsColored getter falls back to it only when no
    /// IsColoredConfigurationControl sibling exists.
    /// </summary>
    private bool _isColored;
    private ObservableCollection<SelectListItemViewModel>? _listItems;
    private List<MenuItem>? _selectableColors;
    private SelectListItemViewModel? _selected;
    private bool _hasChanges;
    private AsyncRelayCommand<SelectListItemViewModel?>? _itemClickCommand;
    private AsyncRelayCommand? _setDefaultCommand;
    /// <summary>
    /// Snapshot of the stored items from the last load or save; StoreListItems diffs against it and
    /// then replaces it.
    /// </summary>
    private SelectListItem[]? _originalListItems;
    private bool _showSetDefaultButton;
    private string? _setDefaultText;

    public SelectableListConfigurationControl(ITraitConfiguration configuration)
        : base(configuration, StringResources.Config_ListItems)
    {
        // The initial color setting comes from the trait's stored select-list metadata and is
        // false when there is none.
        _isColored = Trait.MetaData?.SelectListOptions?.SupportsColor ?? false;
    }

    public ObservableCollection<SelectListItemViewModel>? ListItems
    {
        get => _listItems;
        private set
        {
            // Replacing the whole list, either on load or on the first Add, re-checks the default
            // items and the validation state.
            if (SetProperty(ref _listItems, value))
            {
                InvalidateDefaultItems();
            }
        }
    }

    public SelectListItemViewModel? Selected
    {
        get => _selected;
        set
        {
            // The set-default command and its caption depend on the current selection, so both are
            // refreshed on every change.
            if (SetProperty(ref _selected, value))
            {
                SetDefaultCommand.InvalidateCanExecute();
                InvalidateDefaultText();
            }
        }
    }

    public AsyncRelayCommand DeleteCommand => _deleteCommand ??= new(Delete);
    public RelayCommand AddCommand => _addCommand ??= new(Add);
    public AsyncRelayCommand ImportCommand => _importCommand ??= new(Import);

    public string? AddText
    {
        get => _addText;
        set => SetProperty(ref _addText, value);
    }

    public bool IsColored
    {
        // A sibling IsColoredConfigurationControl takes precedence, so this value can differ from
        // what the setter last stored in _isColored.
        get => Parent.EditControls?.OfType<IsColoredConfigurationControl>().FirstOrDefault()?.IsColored ?? _isColored;
        set
        {
            // When coloring is switched on, only items without a color get one derived from their
            // text hash; existing colors are kept.
            if (value != _isColored)
            {
                _isColored = value;
                OnPropertyChanged();
                SetHasChanges(true);
                if (ListItems != null)
                {
                    foreach (var item in ListItems)
                    {
                        if (string.IsNullOrEmpty(item.Color))
                        {
                            item.Color = SelectListOptions.GenerateColorFromCode(item.Text.GetHashCode());
                        }
                    }
                }
            }
        }
    }

    public static IReadOnlyList<string> ColorOptions => SelectListOptions.Colors;

    /// <summary>
    /// Built once on first access; each menu item routes its click to OnColorSelected with its own
    /// color.
    /// </summary>
    public List<MenuItem> SelectableColors => _selectableColors ??=
        ColorOptions.Select(c => new MenuItem(OnColorSelected, string.Empty, color: c)).ToList();

    /// <summary>
    /// A handler is expected to set Filepath on the args; when it stays null, Import treats the
    /// browse as cancelled and imports nothing.
    /// </summary>
    public event EventHandler<BrowseFileEventArgs>? ImportRequested;

    private async Task Import()
    {
        var args = new BrowseFileEventArgs(FileFormats.Txt, FileFormats.Csv);
        // The handler is awaited before the path is read, so a dialog raised by the handler can
        // finish first.
        await ImportRequested.InvokeAsync(this, args);
        try
        {
            if (args.Filepath != null)
            {
                var extension = Path.GetExtension(args.Filepath);
                // A .txt file gives one item per trimmed line; blank lines and duplicates are
                // dropped by Add. Any other extension is read as CSV.
                if (extension.ToLowerInvariant() == ".txt")
                {
                    foreach (var line in File.ReadLines(args.Filepath))
                    {
                        Add(line.Trim());
                    }
                }
                else
                {
                    var headers = await AsyncCsvImporter.ReadHeaderAsync(args.Filepath).ToListAsync();
                    // The header count selects the case: zero is invalid, one column imports
                    // directly, and more columns only import if the user picks the
                    // import-first-column action.
                    switch (headers.Count)
                    {
                        case 0:
                            await UserNotification.ShowWarning(
                                StringResources.SelectList_InvalidCsvHeader,
                                StringResources.SelectList_InvalidCsvHeaderTitle);
                            break;
                        case 1:
                            await ImportFirstColumn(args);
                            break;
                        default:
                            await UserNotification.ShowWarning(
                                StringResources.SelectList_MultiColumnNotSupported,
                                StringResources.SelectList_NotYetImplementedTitle,
                                NotificationAction.ForAction(() => ImportFirstColumn(args).SafeFireAndForget(Logger), StringResources.SelectList_ImportFirstColumn),
                                NotificationAction.NoOp(StringResources.Cancel));
                            break;
                    }
                }
            }
        }
        catch (IOException ex)
        {
            // IOException is caught before the general handler so that a locked or unreadable file
            // gets its own message.
            Logger.LogError(ex, "Importing select list failed");
            await ToastNotification.ShowError(StringResources.SelectList_ImportErrorFileInUse);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Importing select list failed");
            await ToastNotification.ShowError(StringResources.SelectList_ImportErrorGeneric);
        }
    }

    private Task ImportFirstColumn(BrowseFileEventArgs args)
    {
        // The records are read on a worker thread; Add posts each list insertion to the UI thread.
        return Task.Run(async () =>
        {
            await foreach (var record in AsyncCsvImporter.ReadRecordsAsync(args.Filepath!))
            {
                var first = await record.FirstOrDefaultAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(first))
                {
                    Add(first);
                }
            }
        });
    }

    private void OnColorSelected(MenuItem selected)
    {
        // Keeps exactly one color menu item marked as selected.
        foreach (var item in SelectableColors)
        {
            item.IsSelected = item == selected;
        }

        if (Selected is not null)
        {
            if (selected.Color != Selected.Color)
            {
                Selected.Color = selected.Color;
                SetHasChanges(true);
            }
        }
        else if (!string.IsNullOrEmpty(AddText))
        {
            // With nothing selected but text typed, picking a color creates the item, colors it
            // and selects it, just as AddCommand does.
            var item = Add(AddText);
            if (item is null)
            {
                return;
            }

            item.Color = selected.Color;
            Selected = item;
            AddText = null;
        }
    }

    private void Add()
    {
        // AddCommand path: the typed text is cleared only when the item was actually created, so
        // rejected input stays in place for correction.
        var newItem = AddText;
        var newValue = Add(newItem);
        if (newValue == null)
        {
            return;
        }

        Selected = newValue;
        AddText = null;
    }

    private SelectListItemViewModel? Add(string? text)
    {
        // Rejects null or empty text, text over 160 characters and exact case-sensitive text
        // duplicates, returning null for each.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (text.Length > 160)
        {
            Logger.LogWarning("List item cannot be longer than 160 characters: {Text}", text);
            return null;
        }

        var duplicateText = ListItems?.FirstOrDefault(i => i.Text == text);
        if (duplicateText != null)
        {
            Logger.LogWarning("Select list item matching text '{text}' already exists", text);
            // Only a text duplicate shows a toast; the length rejection above is only logged.
            ToastNotification.ShowWarning(string.Format(StringResources.SelectList_DuplicateItemMessage, text));
            return null;
        }

        // An ID collision with different text does not reject the item; the ID falls back to the
        // normalized text, or a fresh ID if normalization returns null.
        var id = SelectListItem.GenerateSelectListItemId(text);
        var duplicateId = ListItems?.FirstOrDefault(c => c.Id == id);
        if (duplicateId != null)
        {
            Logger.LogWarning("Select List Item matching ID {Id} already exists", id);
            id = JsonSerializeHelper.NormalizeId(text) ?? GalsanexId.New();
        }

        // Assigning through the property raises change notification and re-validates defaults.
        ListItems ??= new ObservableCollection<SelectListItemViewModel>();

        var item = new SelectListItemViewModel { Text = text, Id = id };
        if (IsColored)
        {
            // Assign color to the new item but not the ones in the library
            item.Color = SelectListOptions.GenerateColorFromCode(text.GetHashCode());
        }

        SetHasChanges(true);

        // Inserts before the first existing item whose text sorts after the new one, keeping
        // natural order. Example: with Apple and Cherry, adding Banana compares Apple (not 1) and
        // then Cherry (1), so it goes in at index 1.
        for (var i = 0; i < ListItems.Count; i++)
        {
            var compareValue = NaturalSort.Compare(ListItems[i].Text, item.Text);
            if (compareValue == 1)
            {
                Parent.App.InvokeOnUI(() => ListItems.Insert(i, item));
                return item;
            }
        }

        // No existing item sorts after the new one, so it is appended at the end.
        Parent.App.InvokeOnUI(() => ListItems.Add(item));
        return item;
    }

    private async Task Delete()
    {
        // With a selection only that item is removed; with no selection the user is asked to
        // confirm deleting every item.
        if (Selected != null)
        {
            await Parent.App.InvokeOnUIAsync(() =>
            {
                ListItems!.Remove(Selected);
                Selected = null;
                SetHasChanges(true);
            });
        }
        else if (ListItems?.Count > 0)
        {
            await UserNotification.ShowWarning(
                StringResources.SelectList_ConfirmDeleteAllMessage,
                StringResources.SelectList_ConfirmDeleteAll,
                NotificationAction.ForAction(DeleteAll, StringResources.DeleteAll),
                NotificationAction.NoOp(StringResources.Cancel));
        }
    }

    private void DeleteAll()
    {
        ListItems?.Clear();
        SetHasChanges(true);
    }

    public override async Task OnLoadForEdit()
    {
        // Only the first 1000 items are fetched; anything beyond that is not in the list or the
        // snapshot.
        Logger.LogInformation("Fetching the first 1000 list items for " + this.Trait.Name);
        var items = await SelectListOptions.GetListOptions(this.Storage, this.Trait.ToImmutableObject(), 1000);
        _originalListItems = items.ToArray();
        // The list view is sorted case-insensitively by natural order, while the snapshot keeps
        // the order returned by storage.
        ListItems = new ObservableCollection<SelectListItemViewModel>(
            _originalListItems
                .Select(i => new SelectListItemViewModel(i))
                .OrderBy(k => k.Text, NaturalSort.NaturalCultureCaseInsensitiveComparer));
        if (ListItems.Count == 1000)
        {
            Logger.LogError("Support infinite scrolling!");
        }
    }

    public override bool HasChanges => _hasChanges;

    public AsyncRelayCommand<SelectListItemViewModel?> ItemClickCommand => _itemClickCommand ??= new(OnItemClick);
    public AsyncRelayCommand RenameCommand => _renameCommand ??= new(RenameSelected);

    private async Task RenameSelected()
    {
        if (Selected is not null)
        {
            await Rename(Selected);
        }
        else
        {
            await UserNotification.ShowWarning(StringResources.SelectList_NoItemSelected, StringResources.SelectList_NoItemSelectedTitle);
        }
    }

    public AsyncRelayCommand SetDefaultCommand =>
        _setDefaultCommand ??= new(ToggleSetDefault, CanToggleSetDefault);

    public bool ShowSetDefaultButton
    {
        get => _showSetDefaultButton;
        set
        {
            if (SetProperty(ref _showSetDefaultButton, value))
            {
                SetDefaultCommand.InvalidateCanExecute();
            }
        }
    }

    public string? SetDefaultText
    {
        get => _setDefaultText;
        set => SetProperty(ref _setDefaultText, value);
    }

    /// <summary>
    /// Needs both the button to be visible (the AssignDefault strategy is active) and an item to be
    /// selected.
    /// </summary>
    private bool CanToggleSetDefault()
    {
        if (!ShowSetDefaultButton)
        {
            // Don't allow setting defaults if the AssignStrategy is not default
            return false;
        }

        if (Selected is null)
        {
            return false;
        }

        return true;
    }

    private Task ToggleSetDefault()
    {
        if (Selected is null)
        {
            return Task.CompletedTask;
        }

        // Flips the item's default and then re-validates, which may clear other defaults. The flag
        // is set directly, and the change is reported to the SelectListDefaultValueOptions
        // sibling.
        Selected.Default = !Selected.Default;
        InvalidateDefaultItems();
        InvalidateDefaultText();
        _hasChanges = true;
        var listOptions = Parent
            .EditControls
            .OfType<SelectListDefaultValueOptions>()
            .FirstOrDefault();
        listOptions?.UpdateHasChanges(true);
        return Task.CompletedTask;
    }

    public void InvalidateDefaultItems()
    {
        if (Parent?.EditControls == null)
        {
            return;
        }

        var allowMultiBox = Parent!.EditControls.OfType<AllowMultiSelectConfigurationControl>().FirstOrDefault();
        var allowMultiPickValue = allowMultiBox?.IsMultiSelect ?? false;
        var assignStrategy = Parent!.EditControls.OfType<SelectListDefaultValueOptions>().FirstOrDefault();
        // Reads the strategy from the SelectListDefaultValueOptions sibling; when there is none,
        // requiresDefault is false.
        var requiresDefault = assignStrategy?.SelectedStrategy?.Strategy == DefaultValueStrategy.AssignDefault;
        // Under AssignDefault, defaults are only checked for at least one being set, and none are
        // cleared. With no items that check fails and the control becomes invalid.
        if (requiresDefault)
        {
            var hasDefaultSelected = ListItems?.Any(t => t.Default) == true;
            UpdateErrorState(hasDefaultSelected);
            return;
        }

        if (ListItems is null)
        {
            return;
        }

        // Outside AssignDefault at most one default survives: the selected item if it is a
        // default, otherwise the first default in list order.
        var chosen = Selected;
        if (chosen is null || !chosen.Default)
        {
            chosen = ListItems.FirstOrDefault(s => s.Default);
        }

        foreach (var item in ListItems)
        {
            if (item != chosen)
            {
                item.Default = false;
            }
        }

        UpdateErrorState(chosen is not null);

        // Invalid only when a default is required and none is set; every other path clears the
        // error.
        void UpdateErrorState(bool hasDefaultSelected)
        {
            if (!hasDefaultSelected && requiresDefault)
            {
                IsValid = false;
                ErrorMessage = StringResources.SelectList_DefaultAssignRequired;
                return;
            }

            ErrorMessage = null;
            IsValid = true;
        }
    }

    public void InvalidateDefaultText()
    {
        // Unlike InvalidateDefaultItems, this reads the strategy from the
        // DefaultValueMetaDataOptions sibling.
        ShowSetDefaultButton = Parent?.EditControls?.OfType<DefaultValueMetaDataOptions>().FirstOrDefault()?.SelectedStrategy?.Strategy == DefaultValueStrategy.AssignDefault;
        if (Selected?.Default == true)
        {
            SetDefaultText = StringResources.SelectList_RemoveDefault;
        }
        else
        {
            SetDefaultText = StringResources.SelectList_SetDefault;
        }
    }

    private async Task OnItemClick(SelectListItemViewModel? clicked)
    {
        if (clicked == null)
        {
            return;
        }

        // Each click menu offers Delete and Rename. Delete first selects the clicked item so that
        // Delete removes it and not the whole list.
        var actions = new List<NotificationAction>
        {
            NotificationAction.ForAction(async () =>
                {
                    Selected = clicked;
                    await Delete().ConfigureAwait(false);
                },
                StringResources.Delete),
            NotificationAction.ForAction(async () => await Rename(clicked), StringResources.Rename)
        };

        // A default action is offered when defaults can be assigned, or to let an already default
        // item be cleared; only otherwise is a color or cancel action added.
        if (ShowSetDefaultButton || clicked.Default)
        {
            actions.Add(NotificationAction.ForAction(async () =>
            {
                Selected = clicked;
                await ToggleSetDefault();
            }, clicked.Default ? StringResources.SelectList_RemoveDefault : StringResources.SelectList_SetDefault));
        }
        else if (IsColored)
        {
            actions.Add(NotificationAction.ForAction(async () =>
            {
                var pickMsg = new ColorPickerMessage();
                pickMsg.AfterHidden(m =>
                {
                    if (!string.IsNullOrEmpty(m.Color))
                    {
                        clicked.Color = pickMsg.Color;
                        SetHasChanges(true);
                    }

                    return default;
                });
                await pickMsg.Show().ConfigureAwait(false);
            }, StringResources.SelectList_ChangeColor));
        }
        else
        {
            actions.Add(NotificationAction.NoOp(StringResources.Cancel));
        }

        // The message is empty and the clicked item's text is shown as the title.
        await UserNotification.ShowNormal(string.Empty, clicked.Text, actions.ToArray());
    }

    private async Task Rename(SelectListItemViewModel clicked)
    {
        // The item keeps its ID when renamed, so on save StoreListItems finds that ID in the
        // snapshot and updates the item rather than inserting it.
        var txtMessage = new TextInputMessage(
            "Name",
            clicked.Text,
            title: StringResources.SelectList_RenameItem);
        txtMessage.AfterHidden(m =>
        {
            // An empty entry leaves the name unchanged.
            if (!string.IsNullOrEmpty(m.TextValue))
            {
                clicked.Text = m.TextValue;
                SetHasChanges(true);
            }

            return default;
        });
        await txtMessage.Show().ConfigureAwait(false);
    }

    protected void SetHasChanges(bool value)
    {
        // HasChanged is only notified on a real transition, so repeated calls with true raise no
        // extra events.
        if (value != _hasChanges)
        {
            _hasChanges = value;
            OnPropertyChanged(nameof(HasChanges));
        }
    }

    public override async Task CommitChanges()
    {
        // Because supportsUnshare is false, the CurrentFormOnly edit mode always aborts the save,
        // after resetting the parent's edit mode to Undefined.
        var supportsUnshare = false;
        var editMode = await DetermineEditMode();
        switch (editMode)
        {
            case TraitEditMode.CurrentFormOnly when !supportsUnshare:
                await UserNotification.ShowError(StringResources.SelectList_SharedListEditError,
                    StringResources.SelectList_SharedListTitle);
                if (Parent is EditTraitScreenViewModel traitVm)
                {
                    traitVm.EditMode = TraitEditMode.Undefined;
                }

                throw new AbortSaveException();
        }

        // Makes sure the trait has metadata and select-list options before saving, creating empty
        // ones when absent.
        var selectList = Trait.MetaData?.SelectListOptions ?? new();
        Trait.MetaData = (Trait.MetaData ?? new()) with { SelectListOptions = selectList };
    }

    public override async Task AfterSave()
    {
        await base.AfterSave();
        // The items are stored only after the trait itself has been saved, off the main thread.
        await Parent.App.RunOffMainThread(StoreListItems);
    }

    private async Task StoreListItems()
    {
        if (ListItems is null)
        {
            Logger.LogInformation("No select list items to store");
            return;
        }

        // An equal sequence means the same items in the same order; in that case storage is left
        // untouched.
        var latestListItems = ListItems.Select(i => i.ToItem()).ToArray();
        if (_originalListItems != null && latestListItems.SequenceEqual(_originalListItems))
        {
            Logger.LogInformation("Select list items have not changed");
            return;
        }

        Logger.LogDebug($"Invalidating {ListItems.Count} select list items");
        // A new field was never loaded for editing: it has no stored items yet.
        _originalListItems ??= [];

        // Holds the items that are new or changed compared with the snapshot. Example: snapshot
        // A(1), B(2) and list A'(1), C(3) give A' and C; B is handled below.
        var removedItems = latestListItems.Except(_originalListItems!).ToHashSet();
        var dataTrait = this.Trait.ToImmutableObject();
        if (removedItems.Count > 0)
        {
            Logger.LogInformation($"Updating {removedItems.Count} select list items");

            foreach (var i in removedItems)
            {
                var data = i.ToSelectListData(dataTrait);
                // An ID already in the snapshot means a changed item, which is updated. Otherwise
                // it is inserted through the data storage when one is available, or directly.
                if (_originalListItems!.Select(i => i.Id).Contains(i.Id))
                {
                    await data.Update(Storage);
                    continue;
                }

                var impl = Storage.GetDataStorage();
                if (impl is not null)
                {
                    await SelectListOptions.InsertListItem(i, impl, RecordTypeTrait!.Trait);
                    continue;
                }

                await data.Insert(Storage);
            }
        }

        var latestDictionary = latestListItems.ToDictionary(i => i.Id);
        // Snapshot items whose ID is missing from the current list are deleted; in the example
        // above B(2) is removed.
        foreach (var item in _originalListItems!)
        {
            if (!latestDictionary.ContainsKey(item.Id))
            {
                Logger.LogDebug($"Removing select list item {item.Text}");
                await item.ToSelectListData(dataTrait).Delete(Storage);
            }
        }

        // Replacing the snapshot makes the next save diff from the state just stored.
        _originalListItems = latestListItems;
        Logger.LogInformation("Finished updating select list items");
    }
}
