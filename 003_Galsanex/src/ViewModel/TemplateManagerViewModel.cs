/*
 * Shows the user's project templates, filters them by a search text, sorts them by name or by
 * update date, and runs delete, copy or export on the templates the user has selected. Templates
 * come from the injected loader through LoadTemplates, which sorts them before they are assigned
 * to Templates. The Templates setter moves the per-item PropertyChanged subscriptions to the new
 * items and rebuilds the cached visible array, and the SearchBoxText setter recomputes it from the
 * search text. Each IsSelected change on an item calls NotifySelectedItemsChanged, which shows or
 * hides the multi-select menu items. OnAppeared subscribes to user access updates and
 * OnDisappeared unsubscribes, so the two calls must come in pairs.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Newtonsoft.Json;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Also passes itself as the ISortOptionHost to SortOptionsMessage, which shows the SortOptions
    /// list built in the constructor.
    /// </summary>
    public class TemplateManagerViewModel : ScreenViewModel<TemplateManagerMessage>, ISortOptionHost
    {
        private bool _isLoading;
        private bool _isSearchBoxVisible;
        private List<MenuItem<TemplateMultiSelectOption>>? _multiSelectMenuItems;
        private AsyncRelayCommand? _newTemplateCommand;
        private string? _searchBoxText;
        private AsyncRelayCommand? _showSortOptionsCommand;
        private SortOptionsMessage? _sortOptionMsg;
        /// <summary>
        /// Kept between refreshes so Refresh can compare the directory's last write time with the
        /// value seen on the previous call.
        /// </summary>
        private DirectoryInfo? _templateDirectoryInfo;
        private List<TemplateOption>? _templates;
        private RelayCommand? _toggleSearchBoxCommand;
        /// <summary>
        /// Cache behind VisibleTemplates, holding the templates whose IsVisible is true. The
        /// Templates and SearchBoxText setters rebuild it, and a null value makes VisibleTemplates
        /// compute it again on the next read.
        /// </summary>
        private TemplateOption[]? _visibleTemplates;
        private ITemplateLoader _templateLoader;
        private IUserAccessService _userAccessService;
        /// <summary>
        /// Set only when OnAppeared finds an access level below Premium, and dismissed on disappear
        /// or when the level becomes Premium.
        /// </summary>
        private BannerNotification? _userAccessBannerNotification = null;

        /// <summary>
        /// Copy and Delete are created with two false flags, while Export uses the default
        /// arguments. Whether each item shows is decided later by NotifySelectedItemsChanged.
        /// </summary>
        public TemplateManagerViewModel(ILocations locations, IApplication app, ITemplateLoader templateLoader, IUserAccessService userAccessService, ILogger logger) : base(logger)
        {
            Locations = locations;
            App = app;
            _templateLoader = templateLoader;
            _userAccessService = userAccessService;

            // Setup the multi-select menu
            var multiSelectMenuItems = new List<MenuItem<TemplateMultiSelectOption>>
            {
                new MenuItem<TemplateMultiSelectOption>(OnDeleteClicked, TemplateMultiSelectOption.Delete, StringResources.MultiSelect_Delete, AppIcon.Trashcan, false, false),
                new MenuItem<TemplateMultiSelectOption>(OnCopyClicked, TemplateMultiSelectOption.Copy, StringResources.MultiSelect_Copy, AppIcon.Copy, false, false),
                new MenuItem<TemplateMultiSelectOption>(OnExportClicked, TemplateMultiSelectOption.Export, StringResources.MultiSelect_Export, AppIcon.List),
            };
            // Every item gets a white base color and its own rollover and pressed color, picked by
            // the item's key.
            foreach (var multiSelectMenuItem in multiSelectMenuItems)
            {
                switch (multiSelectMenuItem.Key)
                {
                    case TemplateMultiSelectOption.Copy:
                        multiSelectMenuItem.Color = "#FFFFFF";
                        multiSelectMenuItem.RollOverColor = "#C6ED17";
                        multiSelectMenuItem.PressedColor = "#C6ED17";
                        break;

                    case TemplateMultiSelectOption.Delete:
                        multiSelectMenuItem.Color = "#FFFFFF";
                        multiSelectMenuItem.RollOverColor = "#89E1FF";
                        multiSelectMenuItem.PressedColor = "#89E1FF";
                        break;

                    case TemplateMultiSelectOption.Export:
                        multiSelectMenuItem.Color = "#FFFFFF";
                        multiSelectMenuItem.RollOverColor = "#FFE139";
                        multiSelectMenuItem.PressedColor = "#FFE139";
                        break;
                }
            }
            // Assigned through the property so that bindings get a change notification.
            MultiSelectMenuItems = multiSelectMenuItems;

            // Setup the sorting menu
            SortOptions = new List<SortOptionItem>
            {
                new SortOptionItem(OnSortItemClick, SortOption.Name) { IsSelected = true },
                new SortOptionItem(OnSortItemClick, SortOption.Updated),
            };
        }

        // --------------------------------
        // Defined events
        // --------------------------------
        public event EventHandler? Cleaned;
        public event EventHandler<BrowseFileEventArgs>? ExportComplete;
        public event EventHandler<BrowseFileEventArgs>? ExportRequested;

        // --------------------------------
        // Custom properties
        // --------------------------------
        public IApplication App { get; }

        /// <summary>
        /// False when Templates is null. This value changes without notifying, so
        /// NotifySelectedItemsChanged raises the change for it.
        /// </summary>
        public bool HasSelectedItems => Templates?.Any(i => i.IsSelected) == true;
        /// <summary>
        /// The lifted comparison gives false for a null list, so this never throws.
        /// </summary>
        public bool HasTemplates => Templates?.Count > 0;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsSearchBoxVisible
        {
            get => _isSearchBoxVisible;
            set
            {
                // Work runs only when the value actually changes.
                if (SetProperty(ref _isSearchBoxVisible, value))
                {
                    if (!value)
                    {
                        // Hiding the box clears the text, and the SearchBoxText setter then marks
                        // every template visible again.
                        SearchBoxText = null;
                    }
                }
            }
        }

        public ILocations Locations { get; }

        public List<MenuItem<TemplateMultiSelectOption>>? MultiSelectMenuItems
        {
            get => _multiSelectMenuItems;
            set => SetProperty(ref _multiSelectMenuItems, value);
        }

        public AsyncRelayCommand NewTemplateCommand =>
            _newTemplateCommand ??= new AsyncRelayCommand(ShowNewTemplate);


        public string? SearchBoxText
        {
            get => _searchBoxText;
            set
            {
                // Matching is a case-insensitive substring test. For example, "HEX" becomes "hex",
                // which matches "Hexagon Base" but not "Square". A null or empty text marks every
                // template visible.
                if (SetProperty(ref _searchBoxText, value))
                {
                    string? tempSearch = value?.ToLowerInvariant();
                    var visibleCategories = new List<TemplateOption>();
                    if (HasTemplates)
                    {
                        foreach (var template in Templates!)
                        {
                            if (string.IsNullOrEmpty(tempSearch))
                            {
                                template.IsVisible = true;
                                visibleCategories.Add(template);
                            }
                            else if (template.Text.ToLowerInvariant().Contains(tempSearch))
                            {
                                template.IsVisible = true;
                                visibleCategories.Add(template);
                            }
                            else
                            {
                                template.IsVisible = false;
                            }
                        }
                    }
                    // If there are no templates, the visible array becomes empty rather than null.
                    _visibleTemplates = visibleCategories.ToArray();
                    OnPropertyChanged(nameof(VisibleTemplates));
                }
            }
        }

        /// <summary>
        /// Falls back to the first option when none is selected, and to Name when there are no
        /// options.
        /// </summary>
        public Galsanex.Storage.SortOption SelectedSort => (SortOptions?.FirstOrDefault(i => i.IsSelected) ?? SortOptions?.First())?.Key ?? SortOption.Name;
        public SortOptionItem? SelectedSortOption => SortOptions?.FirstOrDefault(s => s.IsSelected);

        public AsyncRelayCommand ShowSortOptionsCommand
        {
            // The command is created on first use and reused after that.
            get => _showSortOptionsCommand ??= new AsyncRelayCommand(ShowSearchOptions);
        }

        public List<TemplateOption>? Templates
        {
            get => _templates;
            set
            {
                // The old list is captured before SetProperty replaces it, so the handlers can
                // still be removed from its items.
                var oldTemplates = _templates;
                if (SetProperty(ref _templates, value))
                {
                    if (oldTemplates != null)
                    {
                        foreach (var item in oldTemplates)
                        {
                            item.PropertyChanged -= OnTemplateItemPropertyChanged;
                        }
                        
                    }
                    // Runs before the new items are subscribed, but it already reads the new
                    // Templates value.
                    NotifySelectedItemsChanged();
                    // If the box is open, closing it clears the search text. The SearchBoxText
                    // setter then marks the new templates visible before the visible array is
                    // rebuilt below.
                    if (IsSearchBoxVisible)
                    {
                        ToggleSearch();
                    }
                    OnPropertyChanged(nameof(HasTemplates));
                    if (value != null)
                    {
                        var visibleTemplates = new List<TemplateOption>();
                        // Each new item is subscribed so that a later IsSelected change updates
                        // the menu items.
                        value.ForEach(t =>
                        {
                            t.PropertyChanged += OnTemplateItemPropertyChanged;
                            if (t.IsVisible)
                            {
                                visibleTemplates.Add(t);
                            }
                        });
                        _visibleTemplates = visibleTemplates.ToArray();
                    }
                    else
                    {
                        _visibleTemplates = null;
                    }
                    OnPropertyChanged(nameof(VisibleTemplates));
                }
            }
        }

        public RelayCommand ToggleSearchBoxCommand =>
            _toggleSearchBoxCommand ??= new RelayCommand(ToggleSearch);

        /// <summary>
        /// Computes the array lazily when the cache is null, and returns null while Templates is
        /// null.
        /// </summary>
        public IEnumerable<TemplateOption>? VisibleTemplates => _visibleTemplates ?? (_visibleTemplates = Templates?.Where(t => t.IsVisible).ToArray());

        public IReadOnlyList<SortOptionItem> SortOptions { get; }

        /// <summary>
        /// Returns null when the file gives no template or when the designer closes without saving.
        /// Otherwise it returns a descriptor for the saved file in the templates directory. The
        /// returned task stays pending until the designer is hidden.
        /// </summary>
        public async Task<TemplateDescriptor?> ImportNewTemplate(FilePath filePath)
        {
            TaskCompletionSource<TemplateDescriptor?> completion;

            // Give a progress dialog to the user while we're busy creating the import dialog
            await using (var progress = await ProgressMessage.ShowAsync().ConfigureAwait(false))
            {
                ProjectTemplate? template;
                // The progress dialog stays up while the file is read and the designer opens.
                template = await AddTemplateViewModel.GetTemplateFromFile(filePath, Locations, App).ConfigureAwait(false);
                if (template == null)
                {
                    return null;
                }

                completion = new TaskCompletionSource<TemplateDescriptor?>();
                var msg = new TemplateDesignerMessage(template);
                // Runs once the designer is hidden. An empty SavedTemplateName means nothing was
                // saved.
                msg.AfterHidden((m) =>
                {
                    if (string.IsNullOrEmpty(m.SavedTemplateName))
                    {
                        completion.TrySetResult(null);
                        return default;
                    }

                    // Trimming the dots off the extension gives exactly one dot in the name,
                    // whether or not Extension starts with one.
                    completion.TrySetResult(
                        new TemplateDescriptor(
                            m.SavedTemplateName,
                            new DirectoryPath(Locations.TemplatesDirectory)
                            .CombineWithFilePath($"{m.SavedTemplateName}.{ProjectTemplate.Extension.Trim('.')}")));
                    return default;
                });
         
                await msg.Show().ConfigureAwait(false);
                // Opens the details dialog on the designer only after Show has completed.
                msg.ViewModel?.ShowEditTemplateDetailsDialog(true);
            }
            // The await sits outside the using block, so the progress dialog closes before the
            // user starts working in the designer.
            return await completion.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Delete starts out visible. Copy and Export show only when at least one template is
        /// selected. Delete is then hidden if any selected item is not a FileTemplate. For example,
        /// one FileTemplate and one PredefinedTemplate give a count of 2, so Copy and Export show
        /// and Delete is hidden.
        /// </summary>
        public void NotifySelectedItemsChanged()
        {
            OnPropertyChanged(nameof(HasSelectedItems));

            var selectedItems = Templates?.Where(t => t.IsSelected).ToArray();
            // Null when Templates is null. A null value matches neither 0 nor 1, so the switch
            // takes the default branch.
            var selCount = selectedItems?.Length;

            var copyMultiSelect = MultiSelectMenuItems?.FirstOrDefault(f => f.Key == TemplateMultiSelectOption.Copy);
            var exportProjectMultiSelect = MultiSelectMenuItems?.FirstOrDefault(f => f.Key == TemplateMultiSelectOption.Export);
            var deleteMultiSelect = MultiSelectMenuItems?.FirstOrDefault(f => f.Key == TemplateMultiSelectOption.Delete);
            if (deleteMultiSelect != null)
            {
                deleteMultiSelect.IsVisible = true;
            }
            // The 1 and default branches both show Copy and Export.
            switch (selCount)
            {
                case 0:
                    if (copyMultiSelect != null)
                    {
                        copyMultiSelect.IsVisible = false;
                    }
                    if (exportProjectMultiSelect != null)
                    {
                        exportProjectMultiSelect.IsVisible = false;
                    }
                    break;

                case 1:
                    if (copyMultiSelect != null)
                    {
                        copyMultiSelect.IsVisible = true;
                    }
                    if (exportProjectMultiSelect != null)
                    {
                        exportProjectMultiSelect.IsVisible = true;
                    }
                    break;

                default:
                    if (copyMultiSelect != null)
                    {
                        copyMultiSelect.IsVisible = true;
                    }
                    if (exportProjectMultiSelect != null)
                    {
                        exportProjectMultiSelect.IsVisible = true;
                    }
                    break;
            }
            if (selectedItems != null && MultiSelectMenuItems != null)
            {
                // With nothing selected, All over the empty array is true, so Delete stays
                // visible.
                if (!selectedItems.All(f => f is FileTemplate))
                {
                    if (deleteMultiSelect != null)
                    {
                        deleteMultiSelect.IsVisible = false;
                    }
                }
            }
        }

        public override async Task OnAppeared(TemplateManagerMessage message)
        {
            // The list is refreshed before the access handler is attached.
            await base.OnAppeared(message).ConfigureAwait(false);
            await Refresh(false).ConfigureAwait(false);

            _userAccessService.UserAccessUpdated += OnUserAccessUpdated;
            if (_userAccessService.UserAccessLevel < UserAccessLevel.Premium)
            {
                // The banner is awaited and stored so that OnDisappeared or OnUserAccessUpdated
                // can dismiss it later.
                _userAccessBannerNotification = await BannerNotification.ShowWarning(StringResources.License_TemplateCreationPreview, NotificationAction.NoOp("Dismiss"));
            }
        }

        /// <summary>
        /// When force is false and a list exists, this checks whether the directory is unchanged.
        /// If the last write time is the same and the number of *.json files equals the number of
        /// entries in Templates (of any type), each existing template is reloaded in place. In
        /// every other case the full list is loaded again.
        /// </summary>
        public async Task Refresh(bool force)
        {
            if (_templateDirectoryInfo is null || force || Templates == null || Templates.Count == 0)
            {
                // A fresh DirectoryInfo stores the state that the next unforced call compares
                // against.
                _templateDirectoryInfo = new DirectoryInfo(Locations.TemplatesDirectory);
            }
            else
            {
                if (Templates != null)
                {
                    var dirLastWriteTime = _templateDirectoryInfo.LastWriteTime;
                    // DirectoryInfo caches its attributes, so Refresh must run to read the current
                    // write time.
                    _templateDirectoryInfo.Refresh();
                    if (dirLastWriteTime == _templateDirectoryInfo.LastWriteTime)
                    {
                        // The directory search covers only files ending in .json.
                        var fileInfos = _templateDirectoryInfo.GetFiles("*.json");
                        if (fileInfos.Length == Templates.Count)
                        {
                            Logger.LogDebug("Template directory has not changed since last update");
                            foreach (var template in Templates)
                            {
                                await template.Load().ConfigureAwait(false);
                            }
                            return;
                        }
                    }
                }
            }
            // Assigning the list goes through the setter, which rewires subscriptions and rebuilds
            // the visible array.
            Templates = await LoadTemplates().ConfigureAwait(false);
        }

        public override Task OnDisappeared(TemplateManagerMessage message)
        {
            // The handler is removed here because OnAppeared adds it again on each appearance.
            _userAccessService.UserAccessUpdated -= OnUserAccessUpdated;
            _userAccessBannerNotification?.Dismiss();
            return base.OnDisappeared(message);
        }

        #region Legacy

        /// <summary>
        /// The banner is dismissed only when the level becomes exactly Premium.
        /// </summary>
        private void OnUserAccessUpdated(object? sender, EventArgs e)
        {
            if (_userAccessService.UserAccessLevel == UserAccessLevel.Premium)
            {
                _userAccessBannerNotification?.Dismiss();
                _userAccessBannerNotification = null;
            }
        }

        /// <summary>
        /// Runs from the Delete action of the confirmation notification. Only FileTemplate entries
        /// are deleted, and any other selected types are left alone. Because the method is async
        /// void, its exceptions are logged here instead of being returned to a caller.
        /// </summary>
        private async void ConfirmDelete()
        {
            try
            {
                var selectedTemplates = Templates.OfType<FileTemplate>().Where(t => t.IsSelected);
                foreach (var selectedTemplate in selectedTemplates)
                {
                    Logger.LogDebug("Deleting template " + selectedTemplate.Text);
                    selectedTemplate.Delete();
                }

                // A forced refresh skips the directory comparison and loads the list again.
                await Refresh(true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Cleaned is raised only on an explicit dispose, after the base class has run its
                // own dispose.
                Cleaned?.Invoke(this, EventArgs.Empty);
            }
        }

        protected virtual async Task RaiseExportRequestAsync(BrowseFileEventArgs e)
        {
            // ExportSelected reads Canceled, Handled and Filepath from these args after this
            // await, so handlers set them.
            await ExportRequested.InvokeAsync(this, e);
        }

        private async Task ExportSelected()
        {
            // The selection is captured before the export dialog is raised.
            var toExport = Templates.Where(f => f.IsSelected).ToArray();

            // Handle export
            string? filename = null;
            // Asks the handlers for a folder, not a file.
            var args = new BrowseFileEventArgs(FileFormats.Json)
            {
                IsBrowseDirectory = true,
                Title = StringResources.TemplateManager_SelectExportFolder
            };
            await RaiseExportRequestAsync(args).ConfigureAwait(false);

            if (args.Canceled)
            {
                return;
            }
            if (!args.Handled)
            {
                Logger.LogWarning("Nothing handled the export request event");
            }

            var filePath = args.Filepath;
            // When no folder is given, files go to an "Exported Templates" folder under the user's
            // documents root.
            if (string.IsNullOrEmpty(filePath))
            {
                Logger.LogError("No template export directory specified");
                filePath = Path.Combine(Locations.LocalUserAppDocumentsRoot, "Exported Templates");
            }
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }

            foreach (var template in toExport)
            {
                // The JSON round trip writes a separately deserialized ProjectTemplate instance,
                // not the object that GetTemplate returned.
                var projectTemplate = await template.GetTemplate().ConfigureAwait(false);
                var stringTemplate = JsonConvert.SerializeObject(projectTemplate);
                var convertTemplate = JsonConvert.DeserializeObject<ProjectTemplate>(stringTemplate);
                // filename keeps only the path saved last, and that path is the one handed to
                // ExportComplete.
                filename = await convertTemplate.SaveFile(Locations, filePath).ConfigureAwait(false);
                // Each deselection fires the item's IsSelected change, which updates the menu
                // items again.
                template.IsSelected = false;
            }

            // Now do the file share
            var basicFilename = Path.GetFileNameWithoutExtension(filename);
            // The share title and FileName use the last exported file's name without its
            // extension.
            var evt = new BrowseFileEventArgs(FileFormats.Json)
            {
                Filepath = filename,
                Title = string.Format(StringResources.Common_ShareTemplateFormat, basicFilename),
                FileName = basicFilename
            };
            await ExportComplete.InvokeAsync(this, evt).ConfigureAwait(false);
        }
        /// <summary>
        /// IsLoading stays true while the loader runs. The list is sorted in place by the current
        /// sort before it is returned.
        /// </summary>
        private async Task<List<TemplateOption>?> LoadTemplates()
        {
            IsLoading = true;
            var list = await _templateLoader.GetTemplates().ConfigureAwait(false);
            SortTemplates(list!);
            IsLoading = false;
            return list;
        }

        /// <summary>
        /// Each selected template is saved again with overwrite set to false. Only the file name
        /// without its extension is kept for the toast.
        /// </summary>
        private async Task OnCopyClicked(MenuItem<TemplateMultiSelectOption> obj)
        {
            await using var dialog = await ProgressMessage.ShowAsync(isCancellable: true).ConfigureAwait(false);
            var copied = new List<string>();
            try
            {
                // If an exception occurs, the loop stops. Templates copied before it still count,
                // and the dialog is hidden and the list refreshed afterwards.
                foreach (var templateOption in Templates.Where(i => i.IsSelected))
                {
                    var template = await templateOption.GetTemplate().ConfigureAwait(false);

                    // Saved as a new file beside the original ("Name (2)")
                    var path = await template.SaveFile(Locations, overwrite: false).ConfigureAwait(false);
                    
                    copied.Add(Path.GetFileNameWithoutExtension(path).Replace(Path.GetDirectoryName(path) ?? string.Empty, string.Empty));

                    // Done
                    templateOption.IsSelected = false;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                await UserNotification.ShowError(ex.Message, StringResources.TemplateManager_TemplateCopyFailed);
            }
            await dialog.Hide().ConfigureAwait(false);

            await Refresh(true).ConfigureAwait(false);
            // Exactly one copy shows its name. Any other count, including 0 after an early
            // failure, shows the count message.
            if (copied.Count == 1)
            {
                await ToastNotification.ShowSuccess(string.Format(StringResources.TemplateManager_CopiedTemplateTo, copied.First())).ConfigureAwait(false);
            }
            else
            {
                await ToastNotification.ShowSuccess(string.Format(StringResources.TemplateManager_CopiedTemplatesCount, copied.Count)).ConfigureAwait(false);
            }
        }

        private async Task OnDeleteClicked(MenuItem<TemplateMultiSelectOption> obj)
        {
            // One selected template is named in the message, and larger counts are shown as a
            // number.
            var selNum = Templates.Count(i => i.IsSelected);
            string message;
            if (selNum == 1)
            {
                var template = Templates.First(i => i.IsSelected);
                message = string.Format(StringResources.ConfirmDeleteMessageFormat, template.Text);
            }
            else
            {
                message = string.Format(StringResources.TemplateManager_ConfirmDeleteMultiple, selNum);
            }
            // Nothing is deleted here. Deletion happens only in ConfirmDelete, when the user picks
            // the Delete action.
            await UserNotification.ShowWarning(message, StringResources.ConfirmDelete,
                NotificationAction.ForAction(ConfirmDelete, StringResources.Delete),
                NotificationAction.NoOp(StringResources.Cancel));
        }

        /// <summary>
        /// Async void menu callback, so export failures are logged and shown to the user here.
        /// </summary>
        private async void OnExportClicked(MenuItem<TemplateMultiSelectOption> obj)
        {
            try
            {
                await ExportSelected();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                await UserNotification.ShowError(StringResources.TemplateManager_FailedToExport, StringResources.TemplateManager_ExportTemplateError).ConfigureAwait(false);
            }
        }

        private void OnSortItemClick(MenuItem<SortOption> item)
        {
            // Leaves only the clicked option selected, which SelectedSort and SelectedSortOption
            // then report.
            foreach (var i in SortOptions)
            {
                i.IsSelected = i == item;
            }
            SortTemplates(Templates);
            // A new list instance is needed because assigning the same reference would leave
            // SetProperty without a change. The copy goes through the setter, which rebuilds the
            // visible array and raises notifications.
            Templates = Templates.ToList();
        }

        private void OnTemplateItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected changes update the menu items, and changes to other properties are
            // ignored.
            if (e.PropertyName!.Equals(nameof(FileTemplate.IsSelected)))
            {
                NotifySelectedItemsChanged();
            }
        }

        private async Task<AddTemplateMessage> ShowNewTemplate()
        {
            var msg = new AddTemplateMessage();
            // When the add dialog closes with a result, the designer opens for it along with its
            // details dialog.
            msg.AfterHidden(async m =>
            {
                if (m.Result != null)
                {
                    var message = new TemplateDesignerMessage(m.Result);
                    await message.Show().ConfigureAwait(false);
                    message.ViewModel?.ShowEditTemplateDetailsDialog(true);
                }
            });
            await msg.Show().ConfigureAwait(false);
            return msg;
        }

        /// <summary>
        /// The sort options message is created on the first call and shown again on later calls.
        /// </summary>
        private Task ShowSearchOptions()
        {
            if (_sortOptionMsg == null)
            {
                _sortOptionMsg = new SortOptionsMessage(this);
            }
            return _sortOptionMsg.Show();
        }

        /// <summary>
        /// Sorts in place. Null entries go last. FileTemplate entries go first and
        /// PredefinedTemplate entries go last, with DatabaseTemplate placed ahead of
        /// PredefinedTemplate but after other types. Inside a group the order comes from date or
        /// name, and IsToggled reverses only that part.
        /// </summary>
        private void SortTemplates(List<TemplateOption> templates)
        {
            // Read once, before the comparer runs. The same sort selection is used for every
            // comparison.
            var selectedSort = SelectedSortOption!;
            templates.Sort((t1, t2) =>
            {
                if (t1 == null)
                {
                    return 1;
                }
                if (t2 == null)
                {
                    return -1;
                }

                // List file templates first and predefined templates last
                if (t1.GetType() != t2.GetType())
                {
                    // Example: a DatabaseTemplate against a FileTemplate gives 1, so the
                    // FileTemplate comes first.
                    if (t1 is DatabaseTemplate)
                    {
                        if (t2 is PredefinedTemplate)
                        {
                            return -1;
                        }
                        return 1;
                    }
                    else if (t1 is FileTemplate)
                    {
                        return -1;
                    }
                    else if (t1 is PredefinedTemplate)
                    {
                        return 1;
                    }
                }

                int? result = null;

                // Updated and DateReversed both compare ascending here. The direction comes only from
                // IsToggled further down. If t1 has no date, result stays null and the pair falls
                // back to name order. If only t2 has no date, t1 sorts first.
                switch (SelectedSort)
                {
                    case SortOption.Updated:
                    case SortOption.DateReversed:
                        if (t1.Date != null)
                        {
                            if (t2.Date != null)
                            {
                                result = t1.Date.Value.CompareTo(t2.Date.Value);
                            }
                            else
                            {
                                result = -1;
                            }
                        }
                        break;
                }

                // Natural name order is used when the sort is Name or when t1 has no date. Under
                // natural ordering "Item 2" sorts before "Item 10".
                if (result == null)
                {
                    result = DorneBex.Core.NaturalSort.Compare(t1.Text, t2.Text);
                }

                // Ascending or Descending
                if (selectedSort.IsToggled)
                {
                    // Toggling flips the date or name order. For example, -1 becomes 1, which puts
                    // "Item 10" before "Item 2".
                    result *= -1;
                }
                return result!.Value;
            });
        }

        private void ToggleSearch()
        {
            // Hiding the box also clears the search text through the IsSearchBoxVisible setter.
            IsSearchBoxVisible = !IsSearchBoxVisible;
        }

        #endregion Legacy

        /// <summary>
        /// Keys that NotifySelectedItemsChanged uses to look up each menu item.
        /// </summary>
        public enum TemplateMultiSelectOption
        {
            Delete,
            Export,
            Copy
        }
    }
}
