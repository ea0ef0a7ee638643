/*
 * Edits the list of options for a select-list trait inside a trait edit screen. OnLoadForEdit
 * loads up to 1000 stored items, keeps them as a snapshot in _originalListItems, and shows them in
 * natural sorted order. Adding, importing, deleting, renaming and recoloring then change ListItems
 * and raise HasChanges. Default-item rules come from sibling controls found through
 * Parent.EditControls: the multi-select option and the default value strategy. On save,
 * CommitChanges either aborts or makes sure select-list metadata exists, and AfterSave compares
 * ListItems with the snapshot to update, insert and delete stored items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using LorroMex;
using LorroMex.Csv;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;

namespace Galsanex.ViewModel.FormDesign
{
    /// <summary>
    /// Manages select list options for the trait being edited
    /// </summary>
    public class SelectableListConfigurationControl : EditControlViewModel
    {
        private RelayCommand? _addCommand;
        private string? _addText;
        private AsyncAwaitBestPractices.MVVM.AsyncCommand? _deleteCommand;
        private AsyncAwaitBestPractices.MVVM.AsyncCommand? _importCommand;
        private AsyncAwaitBestPractices.MVVM.AsyncCommand? _renameCommand;
        private bool _isColored;
        private ObservableCollection<SelectListItemViewModel>? _listItems;
        private List<MenuItem>? _selectableColors;
        private SelectListItemViewModel? _selected;
        private bool _hasChanges;
        private AsyncAwaitBestPractices.MVVM.AsyncCommand<SelectListItemViewModel>? _itemClickCommand;
        private AsyncAwaitBestPractices.MVVM.AsyncCommand? _setDefaultCommand;
        /// <summary>
        /// Snapshot of the items as loaded or as last stored. StoreListItems compares against it to
        /// choose between update, insert and delete. It starts empty, so before loading every item
        /// counts as new.
        /// </summary>
        private SelectListItem[] _originalListItems = Array.Empty<SelectListItem>();
        private bool _showSetDefaultButton;
        private string? _setDefaultText;

        /// <inheritdoc />
        public SelectableListConfigurationControl(ITraitConfiguration configuration) : base(configuration, "List Items")
        {
            // Seeds the colored state from the trait metadata. The IsColored getter reads this
            // field only when no IsColoredConfigurationControl sibling exists.
            _isColored = Trait.MetaData?.SelectListOptions?.SupportsColor == true;
        }

        /// <summary>
        /// Gets the currently available list items
        /// </summary>
        public ObservableCollection<SelectListItemViewModel>? ListItems
        {
            get => _listItems;
            private set
            {
                // A new collection re-runs the default-item checks, because the set of default
                // items may have changed with it.
                if (Set(ref _listItems, value))
                    InvalidateDefaultItems();
            }
        }

        /// <summary>
        /// Gets or sets the currently selected item
        /// </summary>
        public SelectListItemViewModel? Selected
        {
            get => _selected;
            set
            {
                // A new selection changes whether SetDefaultCommand can run and which label the
                // default button shows.
                if (Set(ref _selected, value))
                {
                    SetDefaultCommand?.RaiseCanExecuteChanged();
                    InvalidateDefaultText();
                }
            }
        }

        /// <summary>
        /// Gets the command for deleting the selected item
        /// </summary>
        public AsyncAwaitBestPractices.MVVM.AsyncCommand DeleteCommand =>
            _deleteCommand ??= new AsyncAwaitBestPractices.MVVM.AsyncCommand(Delete);

        /// <summary>
        /// Gets the command for adding the current text to the list
        /// </summary>
        public RelayCommand AddCommand => _addCommand ??= new RelayCommand(Add);

        /// <summary>
        /// Raised when a list import is requested
        /// </summary>
        public event EventHandler<BrowseFileEventArgs>? ImportRequested;

        /// <summary>
        /// Gets the command for importing a text file as the list
        /// </summary>
        public AsyncAwaitBestPractices.MVVM.AsyncCommand ImportCommand =>
            _importCommand ??= new AsyncAwaitBestPractices.MVVM.AsyncCommand(Import);

        /// <summary>
        /// Gets or sets the user entered list item to add
        /// </summary>
        public string? AddText
        {
            get => _addText;
            set => Set(ref _addText, value);
        }

        /// <summary>
        /// Gets or sets whether the list should support colored items
        /// </summary>
        public bool IsColored
        {
            // Prefers the sibling IsColoredConfigurationControl's value, so assigning this
            // property may not change what the getter returns while that control is present.
            get
            {
                // This should be read only. It is configured by an option
                IsColoredConfigurationControl? isColorControl =
                    Parent.EditControls?.OfType<IsColoredConfigurationControl>().FirstOrDefault();
                return isColorControl?.IsColored ?? _isColored;
            }
            set
            {
                if (value == _isColored)
                    return;

                // Turning colors on gives each item with no color one derived from the hash of its
                // text. Items that already have a color keep it, and turning colors off leaves all
                // colors in place.
                _isColored = value;
                RaisePropertyChanged(nameof(IsColored));
                SetHasChanges();
                if (ListItems != null)
                {
                    foreach (SelectListItemViewModel item in ListItems)
                    {
                        if (string.IsNullOrEmpty(item.Color))
                            item.Color =
                                SelectListOptions.GenerateColorFromCode(item.Text!.GetHashCode());
                    }
                }
            }
        }

        /// <summary>
        /// Gets the supported colors
        /// </summary>
        public static IReadOnlyList<string> ColorOptions => SelectListOptions.Colors;

        /// <summary>
        /// Gets the list of color menu items
        /// </summary>
        public List<MenuItem> SelectableColors =>
            _selectableColors ??= ColorOptions.Select(c =>
                new MenuItem(OnColorSelected, string.Empty, Color: c)).ToList();

        private async Task Import()
        {
            // The view handles ImportRequested and fills in Filepath; a null path means no file
            // was picked, and nothing happens.
            BrowseFileEventArgs args = new(FileFormats.Txt, FileFormats.Csv);
            await ImportRequested.InvokeAsync(this, args);
            try
            {
                if (args.Filepath != null)
                {
                    string fileType = Path.GetExtension(args.Filepath);
                    // The extension test ignores case. Any extension other than .txt takes the CSV
                    // path.
                    if (fileType.ToLowerInvariant() == ".txt")
                    {
                        // Each line is trimmed and passed to Add, which drops empty lines,
                        // overlong lines and duplicates.
                        foreach (string item in File.ReadLines(args.Filepath))
                        {
                            Add(item.Trim());
                        }

                        return;
                    }

                    // The number of header columns picks the path: none gives a warning, one
                    // imports that column, and more offers to import only the first column.
                    List<string> header = await AsyncCsvImporter.ReadHeaderAsync(args.Filepath).ToListAsync();
                    switch (header.Count)
                    {
                        case 0:
                            await UserNotification.ShowWarning(
                                "Failed to determine a valid CSV header",
                                "Invalid CSV Header");
                            break;
                        case 1:
                            await ImportFirstColumn(args);
                            return;
                        default:
                            await UserNotification.ShowWarning("Multi column CSV not yet supported", "Not Yet Implemented",
                                NotificationAction.ForAction(async () =>
                                {
                                    await ImportFirstColumn(args);
                                }, "Import 1st Column"),
                                NotificationAction.NoOp("Cancel"));
                            break;
                    }
                }
            }
            catch (IOException ex)
            {
                Logger.Error("Importing select list failed", ex);
                await ToastNotification.ShowError(
                    "The select list could not be imported. Check the file path and make sure it isn't open in another application");
            }
            catch (Exception ex)
            {
                Logger.Error("Importing select list failed", ex);
                await ToastNotification.ShowError(
                    "The select list could not be imported.");
            }
        }

        /// <summary>
        /// Reads the CSV on a thread-pool thread. Add posts each collection change through
        /// InvokeOnUI. Only the first field of each record is used, and blank values are skipped.
        /// </summary>
        private Task ImportFirstColumn(BrowseFileEventArgs args) =>
            Task.Run(async () =>
            {
                await foreach (IAsyncEnumerable<string> record in AsyncCsvImporter.ReadRecordsAsync(args.Filepath))
                {
                    string? value = await record.FirstOrDefaultAsync().ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        Add(value);
                    }
                }
            });

        /// <summary>
        /// Marks only the chosen color as selected in the menu.
        /// </summary>
        private void OnColorSelected(MenuItem selected)
        {
            foreach (MenuItem item in SelectableColors)
            {
                item.IsSelected = item == selected;
            }

            // With an item selected, recolors that item and flags a change only if the color
            // differs. The return stops the add-with-color path below.
            if (Selected != null)
            {
                if (selected.Color != Selected.Color)
                {
                    Selected.Color = selected.Color;
                    SetHasChanges();
                }

                return;
            }

            // With nothing selected but text typed, the color pick adds the text as a new item in
            // that color, selects it and clears the input.
            if (!string.IsNullOrEmpty(AddText) && Add(AddText) is { } newItem)
            {
                newItem.Color = selected.Color!;
                Selected = newItem;
                AddText = null;
            }
        }

        /// <summary>
        /// Handles the Add command. If Add rejects the text, AddText is left as typed so the user
        /// can correct it.
        /// </summary>
        private void Add()
        {
            string? text = AddText;
            SelectListItemViewModel? newItem = Add(text!);
            if (newItem == null)
                return;

            Selected = newItem;
            AddText = null;
        }

        /// <summary>
        /// Creates and inserts an item, returning null when the text is rejected. Null or empty
        /// text is rejected. Text longer than 160 characters is logged and rejected. An id that
        /// matches an existing item's id is rejected with a duplicate toast, which is not awaited.
        /// </summary>
        private SelectListItemViewModel? Add(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            if (text.Length > 160)
            {
                Logger.Warn($"List item cannot be longer than 160 characters: {text}");
                return null;
            }

            string id = SelectListItem.GenerateSelectListItemId(text);
            if (ListItems != null)
            {
                SelectListItemViewModel? existing = ListItems.FirstOrDefault(a => a.Id == id);
                if (existing != null)
                {
                    Logger.Warn($"Select List Item matching ID {id} already exists");
                    ToastNotification.ShowWarning(
                        $"Cannot add item {text} because {existing.Text} already exists", "Duplicate List Item");
                    return null;
                }
            }

            // Creates the collection on the first add if nothing was loaded. This goes through the
            // ListItems setter, which also runs InvalidateDefaultItems.
            ListItems ??= new ObservableCollection<SelectListItemViewModel>();
            SelectListItemViewModel item = new()
            {
                Text = text,
                Id = id
            };
            // New items get a hash-based color only while the list is colored.
            if (IsColored)
            {
                item.Color = SelectListOptions.GenerateColorFromCode(text.GetHashCode());
            }

            SetHasChanges();

            // Insert in natural sorted order
            for (int i = 0; i < ListItems.Count; i++)
            {
                int compare = NaturalSort.Compare(ListItems[i].Text, item.Text);
                if (compare == 1)
                {
                    // The insert runs through InvokeOnUI because imports call Add off the UI
                    // thread. The item is returned right away.
                    Parent.App.InvokeOnUI(() => ListItems.Insert(i, item));
                    return item;
                }
            }

            Parent.App.InvokeOnUI(() => ListItems.Add(item));

            return item;
        }

        private async Task Delete()
        {
            // With a selection, removes that item on the UI thread and clears the selection.
            // Without one, a non-empty list prompts to delete all items. An empty list does
            // nothing.
            if (Selected != null)
            {
                await Parent.App.InvokeOnUIAsync(() =>
                {
                    ListItems?.Remove(Selected);
                    Selected = null;
                    SetHasChanges();
                });
            }
            else if (ListItems?.Count > 0)
            {
                await UserNotification.ShowWarning("Delete all list items?", "Confirm Delete All",
                    NotificationAction.ForAction(DeleteAll, "Delete All"),
                    NotificationAction.NoOp("Cancel"));
            }
        }

        /// <summary>
        /// Runs from the confirmation action. Stored items are removed later by StoreListItems,
        /// which deletes originals whose ids are no longer present.
        /// </summary>
        private void DeleteAll()
        {
            ListItems?.Clear();
            SetHasChanges();
        }

        /// <inheritdoc />
        public override async Task OnLoadForEdit()
        {
            // Fetching is capped at 1000 items. Reaching the cap only logs an error, so any items
            // beyond the cap are not shown.
            Logger.Info($"Fetching the first 1000 list items for {Trait.Name}");
            IReadOnlyList<SelectListItem> items = await SelectListOptions.GetListOptions(Storage, Trait.ToImmutableObject(), 1_000);
            // The snapshot keeps storage order, while the displayed list is sorted with the
            // natural case-insensitive comparer. Assigning ListItems also runs
            // InvalidateDefaultItems.
            _originalListItems = items.ToArray();
            ListItems = new ObservableCollection<SelectListItemViewModel>(
                _originalListItems.Select(i => new SelectListItemViewModel(i)).OrderBy(k => k.Text, NaturalSort.NaturalCultureCaseInsensitiveComparer));
            if (ListItems.Count == 1000)
            {
                Logger.Error("Support infinite scrolling!");
            }
        }

        /// <inheritdoc />
        public override bool HasChanges => _hasChanges;

        /// <summary>
        /// A command that executes when a user clicks an item in the list
        /// </summary>
        public AsyncAwaitBestPractices.MVVM.AsyncCommand<SelectListItemViewModel> ItemClickCommand =>
            _itemClickCommand ??=
                new AsyncAwaitBestPractices.MVVM.AsyncCommand<SelectListItemViewModel>(OnItemClick);

        /// <summary>
        /// Gets the command to rename the selected item
        /// </summary>
        public AsyncAwaitBestPractices.MVVM.AsyncCommand RenameCommand =>
            _renameCommand ??= new AsyncAwaitBestPractices.MVVM.AsyncCommand(RenameSelected);

        private async Task RenameSelected()
        {
            // With no selection, warns instead of opening the rename prompt.
            if (Selected != null)
            {
                await Rename(Selected);
            }
            else
            {
                await UserNotification.ShowWarning("Select an item in the list to rename", "No item selected");
            }
        }

        /// <summary>
        /// Gets the command to toggle setting an item as default for the trait
        /// </summary>
        public AsyncAwaitBestPractices.MVVM.AsyncCommand SetDefaultCommand =>
            _setDefaultCommand ??= new AsyncAwaitBestPractices.MVVM.AsyncCommand(ToggleSetDefault, CanToggleSetDefault);

        /// <summary>
        /// Gets or sets whether the default toggle button should be visible
        /// </summary>
        public bool ShowSetDefaultButton
        {
            get => _showSetDefaultButton;
            set
            {
                if (Set(ref _showSetDefaultButton, value))
                    SetDefaultCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets or sets the default text (depending on fixed/detected select list state)
        /// </summary>
        public string? SetDefaultText
        {
            get => _setDefaultText;
            set => Set(ref _setDefaultText, value);
        }

        /// <summary>
        /// Enabled only while the default button is shown and an item is selected. Both properties
        /// raise CanExecuteChanged when they change.
        /// </summary>
        private bool CanToggleSetDefault(object arg)
        {
            if (!ShowSetDefaultButton)
                return false;

            if (Selected == null)
                return false;

            return true;
        }

        private Task ToggleSetDefault()
        {
            if (Selected == null)
                return Task.CompletedTask;

            // Flips the flag first. InvalidateDefaultItems then keeps the selected item as the
            // only default, or with the flag turned off may leave no default.
            // InvalidateDefaultText then updates the button label.
            Selected.Default = !Selected.Default;
            InvalidateDefaultItems();
            InvalidateDefaultText();
            // Sets the field directly and also tells the SelectListDefaultValueOptions sibling
            // that it has changes.
            _hasChanges = true;
            SelectListDefaultValueOptions? selectListDefaultOptions =
                Parent.EditControls.OfType<SelectListDefaultValueOptions>().FirstOrDefault();
            selectListDefaultOptions?.UpdateHasChanges(true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Invalidates the default item that is currently selected
        /// </summary>
        public void InvalidateDefaultItems()
        {
            if (Parent?.EditControls == null)
                return;

            // A default is required only for single-select lists whose default strategy is Fixed.
            // A missing multi-select control counts as single-select.
            bool isMultiSelect =
                Parent.EditControls.OfType<AllowMultiSelectConfigurationControl>().FirstOrDefault()?.IsMultiSelect ?? false;

            SelectListDefaultValueOptions? options =
                Parent.EditControls.OfType<SelectListDefaultValueOptions>().FirstOrDefault();
            bool requiresDefault = !isMultiSelect && options?.SelectedStrategy?.Strategy == DefaultValueStrategy.Fixed;
            if (requiresDefault)
            {
                bool hasDefaultSelected = ListItems?.Any(t => t.Default) == true;
                UpdateErrorState(hasDefaultSelected);
                // The other defaults are still cleared below, so a single default remains.
            }

            if (ListItems == null)
                return;

            // The item kept as default is the selection if it is a default, otherwise the first
            // default in list order. Example: A and B are both defaults and B is selected, so A is
            // cleared, B stays, and the control is valid.
            SelectListItemViewModel? toKeep = Selected is { Default: true } ? Selected : ListItems.FirstOrDefault(s => s.Default);

            // Marks the control invalid only when a default is required and none is present. In
            // every other case it clears the error.
            void UpdateErrorState(bool hasDefaultSelected)
            {
                if (!hasDefaultSelected && requiresDefault)
                {
                    IsValid = false;
                    ErrorMessage = "A default list item needs to be assigned";
                    return;
                }

                ErrorMessage = null;
                IsValid = true;
            }

            // Only one item can be default. Remove the default on any other item
            foreach (SelectListItemViewModel item in ListItems)
            {
                if (item == toKeep)
                    continue;

                item.Default = false;
            }

            UpdateErrorState(toKeep != null);
        }

        /// <summary>
        /// Invalidates the default button text
        /// </summary>
        public void InvalidateDefaultText()
        {
            // The button shows only when the DefaultValueMetaDataOptions sibling uses the Fixed
            // strategy. The label follows whether the selected item is currently the default.
            ShowSetDefaultButton =
                Parent?.EditControls?.OfType<DefaultValueMetaDataOptions>().FirstOrDefault()?.SelectedStrategy?.Strategy ==
                DefaultValueStrategy.Fixed;

            SetDefaultText = Selected?.Default == true ? "remove default" : "set default";
        }

        /// <summary>
        /// Shows a popup titled with the item's text. Delete and Rename are always offered. The
        /// third action is the default toggle when the button is shown or the item is already a
        /// default; otherwise Change color when the list is colored; otherwise Cancel.
        /// </summary>
        private async Task OnItemClick(SelectListItemViewModel? clicked)
        {
            if (clicked == null)
                return;

            List<NotificationAction> actions = new()
            {
                NotificationAction.ForAction(async () =>
                {
                    // Selecting the item first makes Delete remove it instead of asking to delete
                    // all items.
                    Selected = clicked;
                    await Delete().ConfigureAwait(false);
                }, "Delete"),
                NotificationAction.ForAction(async () =>
                {
                    await Rename(clicked);
                }, "Rename")
            };
            if (ShowSetDefaultButton || clicked.Default)
            {
                actions.Add(NotificationAction.ForAction(async () =>
                {
                    // The toggle acts on Selected, so the clicked item is selected before it runs.
                    Selected = clicked;
                    await ToggleSetDefault();
                }, clicked.Default ? "Remove default" : "Set default"));
            }
            else if (IsColored)
            {
                actions.Add(NotificationAction.ForAction(async () =>
                {
                    ColorPickerMessage msg = new();
                    msg.AfterHidden(m =>
                    {
                        // A picker closed without a color leaves the item unchanged.
                        if (!string.IsNullOrEmpty(m.Color))
                        {
                            clicked.Color = msg.Color;
                            SetHasChanges();
                        }

                        return Task.CompletedTask;
                    });
                    await msg.Show().ConfigureAwait(false);
                }, "Change color"));
            }
            else
            {
                actions.Add(NotificationAction.NoOp("Cancel"));
            }

            await UserNotification.ShowNormal(string.Empty, clicked.Text, actions.ToArray());
        }

        /// <summary>
        /// Opens a text prompt filled with the current text. Empty input leaves the item as it was.
        /// The item's Id is not changed here, only its Text.
        /// </summary>
        private async Task Rename(SelectListItemViewModel clicked)
        {
            TextInputMessage msg = new("Name", clicked.Text, null, "Rename Select Item");
            msg.AfterHidden(m =>
            {
                if (!string.IsNullOrEmpty(m.TextValue))
                {
                    clicked.Text = m.TextValue;
                    SetHasChanges();
                }

                return Task.CompletedTask;
            });
            await msg.Show().ConfigureAwait(false);
        }

        /// <summary>
        /// Sets that there are changes
        /// </summary>
        /// <param name="value">A value indicating if there are changes</param>
        protected void SetHasChanges(bool value= true)
        {
            if (value != _hasChanges)
            {
                _hasChanges = value;
                RaisePropertyChanged(nameof(HasChanges));
            }
        }

        /// <inheritdoc />
        public override async Task CommitChanges()
        {
            // Select lists in CurrentFormOnly mode cannot be edited. After showing the error, this
            // resets the parent screen's edit mode to Undefined and throws AbortSaveException to
            // stop the save.
            TraitEditMode mode = await DetermineEditMode();
            if (mode == TraitEditMode.CurrentFormOnly)
            {
                await UserNotification.ShowError(
                    "Shared select list fields cannot be edited for individual forms. Create a new select list field instead.",
                    "Shared Select List");
                if (Parent is EditTraitScreenViewModel vm)
                {
                    vm.EditMode = TraitEditMode.Undefined;
                }

                throw new AbortSaveException();
            }

            SelectListOptions options = Trait.MetaData?.SelectListOptions ?? new SelectListOptions();
            // Copies the metadata record with SelectListOptions filled in, creating empty metadata
            // and options when either is missing.
            Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with
            {
                SelectListOptions = options
            };
        }

        /// <inheritdoc />
        public override async Task AfterSave()
        {
            // List items are stored only after the base save has finished.
            await base.AfterSave();
            await StoreListItems();
        }

        private async Task StoreListItems()
        {
            // A null ListItems means nothing was loaded or added, so storage is left untouched.
            if (ListItems == null)
            {
                Logger.Info("No select list items to store");
                return;
            }

            SelectListItem[] items = ListItems.Select(i => i.ToItem()).ToArray();
            if (items == _originalListItems)
            {
                Logger.Info("Select list items have not changed");
                return;
            }

            Logger.Debug($"Invalidating {ListItems.Count} select list items");

            // Items not equal to any snapshot item are new or edited. An item whose id appears in
            // the snapshot is updated. Otherwise it is inserted through the data storage when one
            // is available, or else through the template.
            HashSet<SelectListItem> toUpdate = items.Except(_originalListItems).ToHashSet();
            Trait trait = Trait.ToImmutableObject();
            if (toUpdate.Count > 0)
            {
                Logger.Info($"Updating {toUpdate.Count} select list items");
                foreach (SelectListItem item in toUpdate)
                {
                    SelectListData template = item.ToSelectListData(trait);
                    if (_originalListItems.Select(i => i.Id).Contains(item.Id))
                    {
                        await template.Update(this.Storage!);
                    }
                    else
                    {
                        IDataStorage? ds = Storage!.GetDataStorage();
                        if (ds != null)
                        {
                            await item.InsertListItem(ds, RecordTypeTrait.Trait, true);
                        }
                        else
                        {
                            await template.Insert(Storage!);
                        }
                    }
                }
            }

            // Snapshot items whose id is missing from the current list are deleted from storage.
            // Building the dictionary needs unique ids, which Add enforces on every add.
            Dictionary<string, SelectListItem> currentItems = items.ToDictionary(i => i.Id);
            foreach (SelectListItem originalItem in _originalListItems)
            {
                if (!currentItems.ContainsKey(originalItem.Id))
                {
                    Logger.Debug($"Removing select list item {originalItem.Text}");
                    await originalItem.ToSelectListData(trait).Delete(Storage!);
                }
            }

            // Replacing the snapshot means a later save writes only differences made after this
            // one.
            _originalListItems = items;
            Logger.Info("Finished updating select list items");
        }
    }
}
