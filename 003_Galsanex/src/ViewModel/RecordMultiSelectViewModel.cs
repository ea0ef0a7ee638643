/*
 * Keeps a live, UI-bound copy of whichever search results the parent has marked selected, and
 * drives a floating action menu from it. A subscription on the parent's results cache watches each
 * result's IsSelected and folds the changes into a keyed SourceCache. A second subscription
 * mirrors that cache into SelectedItems and, after every applied change, recomputes which menu
 * items are visible and what the select-all label reads. Menu clicks are routed through one
 * handler that deletes, edits, views, filters, opens the feed, toggles select-all, starts a bulk
 * add or builds a report. The constructor wires both subscriptions into one CompositeDisposable
 * that Dispose releases.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using DynamicData;
using DynamicData.Binding;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData; using Galsanex.Storage;
using DorneBex.Gis.Rtk;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel
{
    public class RecordMultiSelectViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Per-instance cache of related record types keyed by the origin record type's Id, filled
        /// by the bulk-add flow so repeated bulk adds from the same type skip the storage query;
        /// whatever the query returned, including an empty or null result, is stored and reused.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyCollection<RecordType>> _relatedRecordTypes = [];

        #endregion Fields

        #region Constructor

        public RecordMultiSelectViewModel(IMultiSelectableSearchResults parent, IProjectStorage storage, ILogger logger)
            : base(logger)
        {
            Parent = parent;
            Storage = storage;

            _cacheDisposables = new CompositeDisposable();

            // Mirrors the selected search results into a UI-bound collection keyed by RecordId.
            // With resetThreshold 25, a batch of more than 25 changes reaches the view as one
            // Reset instead of one notification per item. The menu state is refreshed after each
            // change the mirror has applied (ObserveOnUI takes one changeset per UI dispatch).
            _selectedItemsSource.Connect()
                .ObserveOnUI(storage.App)
                .Bind(out _selected, resetThreshold: 25)
                .Subscribe(_ => InvalidateSelected())
                .DisposeWith(_cacheDisposables);

            // Feeds selection state into the mirror: AutoRefresh re-emits a Refresh change for an
            // item whenever its IsSelected changes, so toggling a checkbox reaches
            // UpdateSelectedItems even though the item never leaves the results list.
            parent.SearchResultsCache
                .Connect()
                .AutoRefresh(x => x.IsSelected)
                .Subscribe(UpdateSelectedItems)
                .DisposeWith(_cacheDisposables);

            // The order here is the display order; the Windows-only Add item is inserted into this
            // list below.
            List<MenuItem<MenuItems>> menuItems =
            [
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Filter, StringResources.MultiSelect_Filter, AppIcon.SlashSquare),
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Delete, StringResources.MultiSelect_Delete, AppIcon.TrashListItem),
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Edit, StringResources.MultiSelect_Edit, AppIcon.PenListItem),
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.View, StringResources.MultiSelect_View, AppIcon.EyeWide),
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Feed, StringResources.MultiSelect_Feed, AppIcon.MessageRightParagraph),
                new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.SelectAll, StringResources.SelectAll, AppIcon.ToggleOn),
            ];

            // Inserting at Count - 1 places Add just before the last entry; with the six items
            // above, it lands at index 5, ahead of SelectAll.
            if (Storage.App.Platform == Mvvm.Core.ApplicationPlatform.Windows)
            {
                // Note: have to dynamically insert on windows because LimitedModeService doesn't have a related feature that can be detected in Galsanex.Core
                menuItems.Insert(menuItems.Count - 1, new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Add, StringResources.MultiSelect_BulkAdd, AppIcon.PlusList));
            }

            // Every key in the list needs a case below: a key without one reaches the default
            // branch and the constructor throws, so a new menu item must also be given its colors
            // here.
            foreach (MenuItem<MenuItems> menuItem in menuItems)
            {
                switch (menuItem.Key)
                {
                    case MenuItems.Filter:
                        menuItem.Color = "#FFFFFF";
                        menuItem.RollOverColor = "#FFE139";
                        menuItem.PressedColor = "#FFE139";
                        break;
                    case MenuItems.SelectAll:
                        menuItem.Color = "#FFFFFF";
                        menuItem.RollOverColor = "#C6ED17";
                        menuItem.PressedColor = "#C6ED17";
                        break;
                    case MenuItems.Edit:
                        menuItem.Color = "#FFFFFF";
                        menuItem.RollOverColor = "#EA80FC";
                        menuItem.PressedColor = "#EA80FC";
                        break;
                    case MenuItems.Delete:
                        menuItem.Color = "#FFFFFF";
                        menuItem.RollOverColor = "#89E1FF";
                        menuItem.PressedColor = "#89E1FF";
                        break;
                    case MenuItems.Reports:
                        menuItem.Color = "#FFFFFF";
                        menuItem.RollOverColor = "#FFE139";
                        menuItem.PressedColor = "#FFE139";
                        break;
                    case MenuItems.View:
                        menuItem.Color = "#FFFFFF";
                        menuItem.RollOverColor = "#62FAB1";
                        menuItem.PressedColor = "#62FAB1";
                        break;
                    case MenuItems.Feed:
                        menuItem.Color = "#FFFFFF";
                        menuItem.RollOverColor = "#FF9100";
                        menuItem.PressedColor = "#FF9100";
                        break;
                    case MenuItems.Add:
                        menuItem.Color = "#FFFFFF";
                        menuItem.RollOverColor = "#FFE139";
                        menuItem.PressedColor = "#FFE139";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            SelectedMenuItems = menuItems;
        }

        #endregion Constructor

        #region Properties

        public IMultiSelectableSearchResults Parent { get; }

        public IProjectStorage Storage { get; }

        /// <summary>
        /// Backing store for SelectedItems, assigned once by Bind in the constructor and updated
        /// only through _selectedItemsSource.
        /// </summary>
        private readonly ReadOnlyObservableCollection<RecordViewModel> _selected;
        /// <summary>
        /// Keyed by RecordId, so a record can appear at most once in the selection and AddOrUpdate
        /// for an existing id replaces rather than duplicates it.
        /// </summary>
        private readonly SourceCache<RecordViewModel, string> _selectedItemsSource = new(l => l.RecordId);
        /// <summary>
        /// Owns both constructor subscriptions; disposing it stops the mirror and the selection
        /// tracking.
        /// </summary>
        private readonly CompositeDisposable _cacheDisposables;

        public ReadOnlyObservableCollection<RecordViewModel> SelectedItems => _selected;

        public List<MenuItem<MenuItems>> SelectedMenuItems { get; }

        /// <summary>
        /// Computed from the mirror, so it has no change event of its own and has to be raised by
        /// hand wherever the selection may have changed.
        /// </summary>
        public bool HasSelectedItems => SelectedItems.Count > 0;

        public bool IsViewAsDialog { get; set; }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Empties only the mirror; the IsSelected flags on the parent's results are left as they
        /// are. The clear still flows through the mirror's subscription, so the menu state is
        /// recomputed as well.
        /// </summary>
        public void ClearSelectedItems()
        {
            _selectedItemsSource.Clear();
            OnPropertyChanged(nameof(SelectedItems));
            OnPropertyChanged(nameof(HasSelectedItems));
        }

        /// <summary>
        /// Recomputes the menu from the current selection; runs on the UI thread, either from the
        /// mirror subscription or posted by UpdateSelectedItems.
        /// </summary>
        private void InvalidateSelected()
        {
            OnPropertyChanged(nameof(SelectedItems));
            OnPropertyChanged(nameof(HasSelectedItems));

            MenuItem<MenuItems>? editMenuItem = SelectedMenuItems.FirstOrDefault(i => i.Key == MenuItems.Edit);
            MenuItem<MenuItems>? viewMenuItem = SelectedMenuItems.FirstOrDefault(i => i.Key == MenuItems.View);
            MenuItem<MenuItems>? addMenuItem = SelectedMenuItems.FirstOrDefault(i => i.Key == MenuItems.Add);
            MenuItem<MenuItems>? selectionMenuItem = SelectedMenuItems.FirstOrDefault(i => i.Key == MenuItems.SelectAll);
            // Snapshot so the counts and checks below all see the same selection.
            IReadOnlyList<RecordViewModel> selectedItems = SelectedItems.ToList();
            // Zero counts as single, so View and Edit stay visible with an empty selection; their
            // handlers then find no record and stop.
            bool isSingle = selectedItems.Count <= 1;

            if (viewMenuItem is not null)
                viewMenuItem.IsVisible = isSingle;

            if (editMenuItem is not null)
                editMenuItem.IsVisible = isSingle;

            // Bulk add only applies to two or more records; with one or none selected the Add item
            // is hidden.
            bool isMultiple = selectedItems.Count > 1;

            if (addMenuItem is not null)
                addMenuItem.IsVisible = isMultiple;

            // The label flips when every result is selected: with 10 results and 10 selected it
            // shows the deselect text. If Parent or its results are null the comparison is false
            // and the select-all text is kept.
            if (selectionMenuItem is not null)
                selectionMenuItem.Text = selectedItems.Count == Parent?.SearchResults?.Count ? StringResources.DeselectAll : StringResources.SelectAll;

            RecordViewModel? first = selectedItems.FirstOrDefault();

            if (first is not null)
            {
                MenuItem<MenuItems>? reportsMenuItem = SelectedMenuItems.FirstOrDefault(i => i.Key == MenuItems.Reports);
                // True only if each selected item shares the first item's record type, shares its
                // form parent, or has the first item's type as its form parent. Nullable ids
                // compare equal when both are null, so two records of different types that both
                // lack a form parent still pass.
                bool reportsVisible = selectedItems.All(i => i.RecordTypeId == first.RecordTypeId || i.FormParentId == first.FormParentId || i.FormParentId == first.RecordTypeId);

                if (reportsMenuItem != null)
                {
                    reportsMenuItem.IsVisible = reportsVisible;
                }

                // A mixed selection that fails the rule above also hides Add, even when more than
                // one item is selected.
                if (!reportsVisible && addMenuItem != null)
                {
                    addMenuItem.IsVisible = false;
                }

                MenuItem<MenuItems>? feedMenuItem = SelectedMenuItems.FirstOrDefault(i => i.Key == MenuItems.Feed);

                if (feedMenuItem is not null)
                {
                    feedMenuItem.IsVisible = feedMenuItem.IsVisible;
                }
            }
        }

        /// <summary>
        /// Translates one changeset from the parent's results into adds and removals on the mirror.
        /// Items are collected first and applied in a single Edit, so the mirror emits one
        /// changeset per call rather than one per item.
        /// </summary>
        private void UpdateSelectedItems(IChangeSet<RecordViewModel> changes)
        {
            try
            {
                List<RecordViewModel> itemsToAdd = [];
                List<string> itemsToRemove = [];

                // Range changes carry their items in change.Range; every other change carries one
                // item in Item.Current, so both shapes are flattened into one loop over single
                // items.
                foreach (Change<RecordViewModel> change in changes)
                foreach (RecordViewModel? item in change.Type == DynamicData.ChangeType.Range ? (IEnumerable<RecordViewModel?>)change.Range : new[] { change.Item.Current })
                {

                    if (item is null)
                    {
                        continue;
                    }

                    switch (change.Reason)
                    {
                        case ListChangeReason.Add:
                        case ListChangeReason.AddRange:
                        case ListChangeReason.Replace:
                        // For these reasons the item's current IsSelected decides its membership.
                        // Example: a Refresh for an item whose IsSelected became true and whose
                        // RecordId is not yet in the mirror queues an add; a Refresh after it was
                        // unchecked queues its removal.
                        case ListChangeReason.Refresh:
                        case ListChangeReason.Moved:
                            if (item.IsSelected)
                            {
                                // The lookup keeps already-mirrored items out of the batch, so a
                                // Refresh that does not change membership causes no mirror update.
                                if (!_selectedItemsSource.Lookup(item.RecordId).HasValue)
                                {
                                    itemsToAdd.Add(item);
                                }
                            }
                            else if (_selectedItemsSource.Lookup(item.RecordId).HasValue)
                            {
                                itemsToRemove.Add(item.RecordId);
                            }
                            break;
                        case ListChangeReason.Remove:
                        case ListChangeReason.RemoveRange:
                            // A result leaving the list is only dropped from the mirror if it is
                            // also no longer selected; a removed result whose IsSelected is still
                            // true stays in the mirror.
                            if (!item.IsSelected && _selectedItemsSource.Lookup(item.RecordId).HasValue)
                            {
                                itemsToRemove.Add(item.RecordId);
                            }
                            break;
                        case ListChangeReason.Clear:
                            // Applied at once rather than batched, so the mirror is emptied
                            // immediately and any adds or removals collected from the same
                            // changeset are applied after it.
                            _selectedItemsSource.Clear();
                            break;
                    }
                }

                // When nothing changed, Edit is skipped so no empty changeset is sent, but the
                // menu state is still refreshed, posted to the UI thread; otherwise the mirror's
                // own update refreshes it (see the constructor).
                if (itemsToAdd.Count > 0 || itemsToRemove.Count > 0)
                {
                    _selectedItemsSource.Edit(updater =>
                    {
                        if (itemsToRemove.Count > 0)
                        {
                            // Removals run before adds within the same Edit, so a single mirror
                            // changeset reflects the whole batch.
                            updater.RemoveKeys(itemsToRemove);
                        }

                        if (itemsToAdd.Count > 0)
                        {
                            updater.AddOrUpdate(itemsToAdd);
                        }
                    });
                }
                else
                {
                    Storage.App.BeginInvokeOnUI(InvalidateSelected);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so one bad changeset does not end the
                // subscription that calls this method.
                Logger.LogError(e, "Error updating selected items");
            }
        }

        #endregion Public Methods

        #region Commands

        /// <summary>
        /// Deletes each selected record inside one storage transaction on a background task while a
        /// progress message is shown, then reports failures afterwards. Records whose deletion is
        /// refused because of related records are collected separately from those that threw.
        /// </summary>
        public async Task DeleteSelected()
        {
            Logger.LogInformation($"Deleting {_selected?.Count} selected");
            ProgressMessage msg = await ProgressMessage.ShowAsync()
                .ConfigureAwait(false);

            await Task.Run(async () =>
            {
                List<(Record, Exception)> failedDeletes = [];
                List<(Record, IReadOnlyList<Record> relateds)> prohibitedRelationshipDeletes = [];

                // Snapshot taken before the loop: deselecting records during the loop changes
                // SelectedItems, and iterating the snapshot keeps the loop stable.
                IReadOnlyList<RecordViewModel> selected = SelectedItems.ToList();
                int count = 0;
                int total = selected.Count;

                // Advances the progress bar before each record using the count before
                // incrementing; with total 4 the bar reads 0, 0.25, 0.5 and 0.75 across the
                // records, and the Complete call after the transaction fills it.
                void UpdateProgress(string name)
                {
                    msg.UpdateStatus(string.Format(StringResources.RecordMultiSelect_Deleting, name));

                    if (total > 0)
                    {
                        msg.UpdateProgress(Mvvm.Core.Progress.FromRatio(count++, total));
                    }
                }

                // Disposing the progress message here closes it before any error toast or warning
                // below is shown.
                await using (msg)
                {
                    msg.UpdateProgress(Mvvm.Core.Progress.None);

                    // Per-record exceptions are caught inside the loop, so whenever the loop
                    // finishes the transaction is committed and the records that did delete stay
                    // deleted.
                    await Storage.DoInTransaction(async _ =>
                    {
                        foreach (RecordViewModel @record in selected)
                        {
                            UpdateProgress(record.RecordName);

                            try
                            {
                                // Deselecting first takes the record out of the mirror through the
                                // AutoRefresh subscription; if deletion is refused it is
                                // reselected below so it stays in the selection.
                                record.IsSelected = false;

                                (bool success, IReadOnlyList<Record> relateds) = await RecordDeletionManager.DeleteRecord(record);

                                if (success)
                                {
                                    // Only successful deletes are taken out of the parent's
                                    // results.
                                    Parent.RemoveSearchResults(record);
                                }
                                else
                                {
                                    record.IsSelected = true;
                                    prohibitedRelationshipDeletes.Add((record.Record, relateds));
                                }
                            }
                            catch (Exception re)
                            {
                                failedDeletes.Add((record.Record, re));
                            }
                        }

                        return DorneBex.DataSync.CloudSync.TransactionCompletionBehavior.Commit;
                    }, msg.CancellationToken);

                    msg.UpdateStatus(string.Empty);

                    // Complete progress to show it as finished
                    msg.UpdateProgress(Mvvm.Core.Progress.Complete);
                }

                // Failures are summarised as one toast; only the first exception is logged, with
                // the message wording chosen by whether one or several records failed.
                if (failedDeletes.Count > 0)
                {
                    if (failedDeletes.Count == 1)
                    {
                        Logger.LogError(failedDeletes.First().Item2, "An error occurred while deleting a record");

                        await ToastNotification.ShowError(StringResources.RecordMultiSelect_RecordCouldNotBeDeleted);
                    }
                    else
                    {
                        Logger.LogError(failedDeletes.First().Item2, "An error occurred while deleting records");

                        await ToastNotification.ShowError(StringResources.RecordMultiSelect_MultipleRecordsCouldNotBeDeleted);
                    }
                }

                // With one refused record the warning names it and describes its related records,
                // naming the related record when there is exactly one and giving a count
                // otherwise; with several refused records only their count is shown.
                if (prohibitedRelationshipDeletes.Count > 0)
                {
                    if (prohibitedRelationshipDeletes.Count == 1)
                    {
                        IReadOnlyList<Record> relateds = prohibitedRelationshipDeletes.First().relateds;

                        string relatedPieces = prohibitedRelationshipDeletes.First().Item1.RecordType.Name;

                        string relatedFragment = relateds.Count == 1
                            ? string.Format(StringResources.RecordMultiSelect_SingleRelatedFragment, relateds.First().RecordType.Name, relateds.First().Name, relatedPieces)
                            : string.Format(StringResources.RecordMultiSelect_MultipleRelatedFragment, relateds.Count, relatedPieces);

                        await UserNotification.ShowWarning(string.Format(StringResources.RecordMultiSelect_CannotDeleteSingleRelated, prohibitedRelationshipDeletes.First().Item1.Name, relatedFragment),
                            StringResources.CannotDelete);
                    }
                    else
                    {
                        await UserNotification.ShowWarning(
                            string.Format(prohibitedRelationshipDeletes.Count == 1
                                ? StringResources.RecordMultiSelect_CannotDeleteSingleRelatedRecord
                                : StringResources.RecordMultiSelect_CannotDeleteMultipleRelated,
                                prohibitedRelationshipDeletes.Count),
                            StringResources.CannotDelete);
                    }
                }
            }).ConfigureAwait(false);

            // Raised once after the whole batch, since deletions and reselections may have changed
            // whether anything is still selected.
            OnPropertyChanged(nameof(HasSelectedItems));
        }

        #endregion Commands

        /// <summary>
        /// Runs the action for the clicked menu item. Cases that return skip the analytics call at
        /// the end; cases that break, including Delete after its dialog, SelectAll and the
        /// empty-selection exits, fall through to it.
        /// </summary>
        private async Task OnMenuItemSelected(MenuItem<MenuItems> obj)
        {
            switch (obj.Key)
            {
                case MenuItems.Filter:
                {
                    FilterSelectedItems();

                    return;
                }
                case MenuItems.Delete:
                {
                    string header;

                    // Header is the record's name for one record or a formatted count for several;
                    // with nothing selected no dialog is shown.
                    if (SelectedItems.Count == 1)
                    {
                        header = SelectedItems.First().RecordName;
                    }
                    else if (SelectedItems.Count > 1)
                    {
                        header = string.Format(StringResources.RecordMultiSelect_RecordsText, SelectedItems.Count);
                    }
                    else
                    {
                        return;
                    }

                    // Deletion only happens if the user picks the Delete action, which runs
                    // DeleteSelected; Cancel does nothing.
                    await UserNotification.ShowWarning(string.Format(StringResources.RecordMultiSelect_DeleteConfirmMessage, header), StringResources.ConfirmDelete,
                        NotificationAction.ForAction(DeleteSelected, StringResources.Delete),
                        NotificationAction.NoOp(StringResources.Cancel));

                    break;
                }
                case MenuItems.Edit:
                {
                    RecordViewModel? editedRecord = SelectedItems.FirstOrDefault();

                    if (editedRecord == null)
                    {
                        break;
                    }

                    // Deselecting removes the record from the mirror through AutoRefresh before
                    // the editor opens.
                    editedRecord.IsSelected = false;

                    await new EditRecordMessage(editedRecord.RecordType, editedRecord.Record).Show();

                    return;
                }
                case MenuItems.SelectAll:
                {
                    // Acts as a toggle: when every cached result is already selected, each is
                    // deselected; otherwise each is selected. Each IsSelected change reaches the
                    // mirror through AutoRefresh, and the label is set here as well as in
                    // InvalidateSelected.
                    if (SelectedItems.Count == Parent.SearchResultsCache.Count)
                    {
                        foreach (RecordViewModel recordViewModel in Parent.SearchResults)
                        {
                            recordViewModel.IsSelected = false;
                        }

                        obj.Text = StringResources.SelectAll;

                        break;
                    }

                    foreach (RecordViewModel recordViewModel in Parent.SearchResults)
                    {
                        recordViewModel.IsSelected = true;
                    }

                    obj.Text = StringResources.DeselectAll;

                    break;
                }
                case MenuItems.View:
                {
                    RecordViewModel? record = SelectedItems.FirstOrDefault();

                    if (record == null)
                    {
                        break;
                    }

                    // IsViewAsDialog chooses between an in-detail record screen and a workspace
                    // host for the same record.
                    if (IsViewAsDialog)
                    {
                        await new RecordDetailsScreenMessage(record.Record)
                        {
                            Type = ScreenRequestType.InDetail,
                        }.Show();
                    }
                    else
                    {
                        await new WorkspaceHostMessage(
                            record.Record).Show();
                    }

                    return;
                }
                case MenuItems.Feed:
                {
                    RecordViewModel? record = SelectedItems.FirstOrDefault();

                    if (record == null)
                    {
                        break;
                    }

                    // The feed opens on the first selected record and is handed the whole
                    // selection.
                    await new RecordFeedMessage(record)
                    {
                        SearchDepth = 2,
                        StartingTab = RecordFeedViewModel.Tab.Todo,
                        SelectedItems = SelectedItems
                    }.Show();

                    return;
                }
                case MenuItems.Add:
                {
                    await OnBulkAddSelected();

                    return;
                }
                case MenuItems.Reports:
                {
                    await ShowGenerateReports();
                    return;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Analytics is optional: any missing link in the service lookup yields null and no
            // event, and any exception from tracking is logged rather than thrown to the menu.
            try
            {
                IAnalytics? analytics = Storage.App?.Ioc?.Get<IAnalytics>();
                analytics?.TrackEvent("MultiSelectOption", new Dictionary<string, string?>
                {
                    {"Type", obj.Key.ToString()},
                    {"Host", Parent?.GetType().Name},
                    {"Name", obj.Text},
                });
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
            }
        }

        /// <summary>
        /// Works out a single origin record type for the selection, asks the user which related
        /// record type to create, then opens one bulk-add form for all selected records. It reads
        /// the first selected item without a guard, so it expects at least one item; the Add item
        /// is only visible with two or more.
        /// </summary>
        private async Task OnBulkAddSelected()
        {
            RecordViewModel first = SelectedItems.First();

            bool sameType = SelectedItems.All(i => i.RecordTypeId == first.RecordTypeId);

            RecordType? originRecordType;

            if (sameType)
            {
                originRecordType = first.RecordType;
            }
            else
            {
                // With mixed types and no form parent on the first item, every selected record's
                // type has to be a descendant of the first item's type, checked one by one and
                // stopping at the first miss; otherwise the user is warned and nothing is added.
                if (first.FormParentId is null)
                {
                    bool isSameTypeSubSection = true;

                    foreach (RecordViewModel i in SelectedItems)
                    {
                        if (!await Storage.IsDescendent(i.RecordType, first.RecordTypeId))
                        {
                            isSameTypeSubSection = false;
                            break;
                        }
                    }

                    if (!isSameTypeSubSection)
                    {
                        await UserNotification.ShowWarning(StringResources.RecordMultiSelect_SameRecordTypeRequired, StringResources.RecordMultiSelect_CannotBulkAdd);
                        return;
                    }

                    originRecordType = first.RecordType;
                }
                else
                {
                    // With a form parent on the first item, a shared form parent across the
                    // selection becomes the origin type, looked up from storage by id; if parents
                    // differ, the first item's type is used.
                    bool sameParent = SelectedItems.All(i => i.FormParentId == first.FormParentId);

                    originRecordType = sameParent ? await Storage.LookupAsync<RecordType>(first.FormParentId) : first.RecordType;
                }
            }

            // The storage lookup can return null, in which case the bulk add ends after logging.
            if (originRecordType == null)
            {
                Logger.LogError("Failed to bulk add");
                return;
            }

            IReadOnlyCollection<RecordType>? recordTypes;

            // Checked against the cache first so storage is only queried for a type not seen
            // before by this instance.
            if (!_relatedRecordTypes.ContainsKey(originRecordType.Id))
            {
                recordTypes = _relatedRecordTypes[originRecordType.Id] = await Storage.GetRelatedRecordTypes(originRecordType);
            }
            else
            {
                recordTypes = _relatedRecordTypes[originRecordType.Id];
            }

            // Null or empty related types mean there is nothing to add to, and the user is told so
            // by the origin type's name.
            if (recordTypes is null || recordTypes.Count == 0)
            {
                await UserNotification.ShowWarning(string.Format(StringResources.RecordMultiSelect_NoRelatedRecordTypes, originRecordType.Name), StringResources.RecordMultiSelect_CannotBulkAdd);
                return;
            }

            RecordTypeSelectorMessage formType = new(recordTypes, false)
            {
                TypeName = StringResources.RecordMultiSelect_RelatedData,
                OriginRecordType = originRecordType,
                IncludeSubsectionForms = false
            };

            // Registered before Show so the choice is read once the selector closes; a null
            // Selected means no type was picked and no form is opened.
            formType.AfterHidden(async _ =>
            {
                if (formType.Selected != null)
                {
                    await ShowNewFormScreenForBulkAdd(formType.Selected, originRecordType).ConfigureAwait(false);
                }
            });

            await formType.Show().ConfigureAwait(false);
        }

        /// <summary>
        /// Opens a new-record form of the chosen type carrying the selected records as origin data
        /// and the origin type as their parent type.
        /// </summary>
        private Task ShowNewFormScreenForBulkAdd(RecordType recordTypeSelected, RecordType relatedParent)
        {
            EditRecordMessage msg = new EditRecordMessage(recordTypeSelected)
            {
                BulkAddOriginData = SelectedItems.Select(r => r.Record).ToList(),
                BulkOriginType = relatedParent
            };

            return msg.Show();
        }

        #region Generate reports

        /// <summary>
        /// One selected record gets a report for its own record type limited to that record;
        /// several get the search filtered down to them and a default report over the prefetched
        /// selection. An empty selection does nothing.
        /// </summary>
        public async Task ShowGenerateReports()
        {
            RecordViewModel[] selection = SelectedItems.ToArray();
            RecordViewModel? first = selection.FirstOrDefault();

            if (first == null)
            {
                return;
            }

            if (selection.Length == 1)
            {
                // report for single item
                await ShowGenerateReport(first.RecordType, Storage, false, selection.Select(r => r.Record).ToArray());
            }
            else
            {
                // generic report for mulple independent items
                FilterSelectedItems();

                await new GenerateQuickReportMessage(new ReportTemplate()
                {
                    Path = ReportGenerationPath.CreateDefaultReport()
                })
                {
                    PrefetchedData = selection
                }.Show();
            }
        }

        /// <summary>
        /// Only acts when the parent is a SearchViewModel: it adds a filter limited to the selected
        /// record ids. A map host then leaves multi-select mode, while a workspace list host has
        /// each listed item deselected and the mirror cleared; other hosts keep their selection.
        /// </summary>
        private void FilterSelectedItems()
        {
            if (Parent is SearchViewModel viewModel)
            {
                viewModel.FilterOptions.AddRecordSelectionFilter(SelectedItems.Select(r => r.RecordId).ToArray());

                if (viewModel.Parent is SearchableMapViewModel mvm)
                {
                    mvm.IsMultiSelectMode = false;
                }
                else if (viewModel.Parent is WorkspaceListViewModel wlvm)
                {
                    foreach (RecordListItemViewModel item in wlvm.Items)
                    {
                        item.Result.IsSelected = false;
                    }

                    ClearSelectedItems();
                }
            }
        }

        /// <summary>
        /// Builds a quick report filtered to the given record type; passing no records leaves
        /// ReportItemIds null, and fixedReportItems is forwarded to the report message.
        /// </summary>
        public static Task ShowGenerateReport(RecordType selectedReportType, IDataStorage storage, bool fixedReportItems = false, IReadOnlyCollection<Record>? reportItems = null)
        {
            ReportGenerationPath path = GetReportPath(selectedReportType);

            return new GenerateQuickReportMessage(new ReportTemplate()
            {
                ReportItemIds = reportItems?.Select(f => f.Id).ToArray(),
                Path = path,
                FilterRecordTypeId = selectedReportType.Id
            })
            { FixedReportItems = fixedReportItems }.Show();
        }

        private static ReportGenerationPath GetReportPath(RecordType selectedReportType)
        {
            return ReportGenerationPath.CreateDefaultReport(selectedReportType);
        }

        #endregion Generate reports

        #region Static Methods

        /// <summary>
        /// Reads the record's trait data and, for each Link trait whose data is link data, fetches
        /// the linked record and pairs it with its trait; other data types are ignored. Targets are
        /// fetched one after another, in trait order.
        /// </summary>
        public static async Task<(Trait, Record)[]> GetRelatedDataIds(RecordViewModel record)
        {
            IReadOnlyList<RecordData> traitData = await record.GetTraitData();

            List<(Trait, Record)> related = [];

            foreach (RecordData trait in traitData)
            {
                switch (trait.Trait.DataType)
                {
                    case DataType.Link:
                        if (trait.TraitData is LinkTraitData ltd)
                        {
                            related.Add((trait.Trait, await ltd.FetchTargetRecord()));
                        }
                        break;
                }
            }

            return related.ToArray();
        }

        #endregion Static Methods

        public enum MenuItems
        {
            Filter,
            Reports,
            Delete,
            Edit,
            SelectAll,
            DeselectAll,
            View,
            Feed,
            Add,
        }

        /// <summary>
        /// Base disposal runs first, then the subscriptions are released so neither the parent's
        /// cache nor the mirror keeps calling into this instance.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                this._cacheDisposables?.Dispose();
            }
        }
    }
}
