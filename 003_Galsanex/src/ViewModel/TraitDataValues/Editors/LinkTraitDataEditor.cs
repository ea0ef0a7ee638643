/*
 * Edits a single link trait value. The user either picks an existing record through a search
 * dialog, creates one through an edit form, or clears the link; the chosen record is held as a
 * RecordViewModel, and its id becomes the editor's string Value. Assigning SelectedRecord queues
 * OnSelectedChanged on the UI thread, which updates Value, display text, icon, colour, command
 * states and menu keys, then may advance the form or complete a task. Deleting a related record is
 * deferred: DeleteSelected only marks and clears, and Commit removes the record after the base
 * commit. CommitToTraitData turns the selection into trait data values, and Create picks the
 * editor class from the link type.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx.Synchronous;
using Galsanex.Model;
using Galsanex.Properties;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.ViewModel.TraitDataValues.Editors
{
    public partial class LinkTraitDataEditor : TraitDataArrayItemEditor<MutableLinkTraitData, LinkTraitData, string>,
        ISearchViewModelParent, IRelationshipRenderer, ITraitDataRenderer<LinkTraitData>, ITraitDataRenderer
    {
        /// <summary>
        /// Constructor for an entry of a RelationshipListEditor. The value is the linked record id
        /// for that list entry.
        /// </summary>
        public LinkTraitDataEditor(RelationshipListEditor parent, string value)
            : base(parent, value)
        {
            Initialize();
        }

        /// <summary>
        /// Typed view of the base parent array. The cast yields null when there is no parent array,
        /// and CommitToTraitData and CommitTraitDataToRecord use that to tell a standalone link
        /// from a list entry.
        /// </summary>
        public new RelationshipListEditor ParentArray { get => (RelationshipListEditor) base.ParentArray; }

        /// <summary>
        /// Constructor for a standalone link field hosted directly by a record value editor, as
        /// chosen by Create for most link types.
        /// </summary>
        public LinkTraitDataEditor(IRecordValueEditor host, MutableLinkTraitData traitData)
            : base(host, traitData)
        {
            Initialize();
        }

        /// <summary>
        /// Setup shared by both constructors. It reads the relationship metadata flags, builds the
        /// new-record command and the search view model, and prepares the two menu key sets that
        /// OnSelectedChanged and SetSelected switch between.
        /// </summary>
        private void Initialize()
        {
            var md = MetaData;
            if (md != null)
            {
                // When there is no metadata NewOnly stays null, and every check elsewhere compares
                // it with true, so null behaves as not new-only.
                NewOnly = md.NewRecordsOnly == true;
                ExistingOnly = md.ExistingRecordsOnly == true;

                if (NewOnly == true)
                {
                    // New-only links also get direct editing blocked. CanShowSearch and OnSelected
                    // likewise skip searching for them, so their value can only come from a newly
                    // created record.
                    PreventDirectEdit = true;
                }
            }

            // CanShowNewForm disables this command when no target record type id is known or the
            // link accepts existing records only.
            NewRecordCommand = new AsyncRelayCommand(ShowNewFormDialog, CanShowNewForm);

            // The editor passes itself as the search's parent. Results are selectable and the
            // search box is shown, so the user can type to filter candidates for the link.
            Search = new SearchViewModel(this, App, Storage, Logger)
            {
                CanResultsBeSelected = true,
                IsSearchBoxVisible = true
            };
            // Strips the multi-select menu down to Delete, SelectAll and View; every other entry
            // is removed from the list.
            Search.SelectionViewModel.SelectedMenuItems.RemoveAll(i =>
                i.Key is not (RecordMultiSelectViewModel.MenuItems.Delete or RecordMultiSelectViewModel.MenuItems.SelectAll
                    or RecordMultiSelectViewModel.MenuItems.View));
            Search.SelectionViewModel.IsViewAsDialog = true;

            //Actions for nothing selected
            SearchKey = new MenuItem(StringResources.TraitEditor_Find, AppIcon.Search, ShowSearchDialogCommand);
            // Reading ShowSearchDialogCommand and ClearSelectedCommand here creates both lazily.
            // This also assigns _clearSelectedCommand, which OnSelectedChanged later calls
            // InvalidateCanExecute on without a null check.
            _defaultKeys = new List<MenuItem>
            {
                SearchKey,
                new(StringResources.TraitEditor_New, AppIcon.DialogQuestion, NewRecordCommand),
                new(StringResources.Clear, AppIcon.Delete, ClearSelectedCommand),
            };

            // ActionKeys starts with the keys for an empty link.
            // LoadPreviouslySelectedRecordIfNecessary, SetSelected or OnSelectedChanged switch to
            // _unlinkKeys once a record is linked.
            ActionKeys = _defaultKeys;

            // Keys used while a record is linked. New is replaced by View so the linked record can
            // be opened, while Find and Clear stay available.
            _unlinkKeys = new List<MenuItem>
            {
                SearchKey,
                new(StringResources.TraitEditor_View, AppIcon.Open, ViewSelectedCommand),
                new(StringResources.Clear, AppIcon.Delete, ClearSelectedCommand),
            };
        }

        /// <summary>
        /// The base editor is disposed first. The owned search view model is disposed only on
        /// explicit disposal, not from a finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                Search?.Dispose();
            }
        }

        #region Delete

        private List<MenuItem> _defaultKeys;
        private List<MenuItem> _unlinkKeys;

        private AsyncRelayCommand _clearSelectedCommand;
        private AsyncRelayCommand _deleteCommand;
        /// <summary>
        /// Related record whose deletion is pending. DeleteSelected sets it and Commit consumes it,
        /// so nothing is removed from storage until the form commits.
        /// </summary>
        private RecordViewModel _deleteSelected;

        public ICommand DeleteCommand
        {
            // Created on first use. It is enabled only while a record is linked, and it runs the
            // confirmation prompt rather than deleting directly.
            get { return _deleteCommand ??= new AsyncRelayCommand(ConfirmDelete, CanDeleteSelected); }
        }

        private bool CanDeleteSelected()
        {
            return SelectedRecord != null;
        }

        private AsyncRelayCommand _viewCommand;

        public ICommand ViewSelectedCommand
        {
            get { return _viewCommand ??= new AsyncRelayCommand(ViewSelected, CanViewSelected); }
        }

        /// <summary>
        /// Asks for confirmation with the record and form names. Only the Delete action runs
        /// DeleteSelected; Cancel does nothing.
        /// </summary>
        private async Task ConfirmDelete()
        {
            await UserNotification.ShowWarning(
                    string.Format(StringResources.Link_DeleteConfirmFormat, SelectedRecord.RecordName),
                    string.Format(StringResources.Link_DeleteTitleFormat, SelectedRecord.FormName),
                    NotificationAction.ForAction(DeleteSelected, StringResources.Delete, true),
                    NotificationAction.NoOp(StringResources.Cancel));
        }

        /// <summary>
        /// Checks storage for other references before marking the selected record for deletion. The
        /// query result is treated as the records tied to the selected one. More than one match
        /// blocks the delete. Exactly one match is allowed only when it is this editor's own parent
        /// record. Zero matches falls through to the delete.
        /// </summary>
        private async Task DeleteSelected()
        {
            // The progress message covers the storage check, which runs off the UI thread, and is
            // hidden before any warning appears.
            var msg = await ProgressMessage.ShowAsync().ConfigureAwait(false);

            var result = await Task.Run(async () =>
            {
                // The selection is read once into a local. The ClearSelected call below nulls
                // SelectedRecord, but the record kept in _deleteSelected is unaffected.
                var selected = SelectedRecord;
                var matches = await Storage.SearchRecords(new RecordQuery { RecordId = selected.Record.Id }).ConfigureAwait(false);

                switch (matches.Count)
                {
                    // For example, 3 matches returns false. A single match whose id equals the
                    // parent's continues, and 0 matches also continues.
                    case > 1:
                        Logger.LogDebug(
                            $"Cannot delete '{selected.RecordName}' because it relates to {matches.Count} other records");
                        return false;
                    case 1:
                    {
                        var first = matches.First();
                        if (first.Id != Parent.Record.Id)
                        {
                            Logger.LogDebug(
                                $"Cannot delete '{selected.RecordName}' because it has a relationship to {matches.First().Name}");
                            return false;
                        }
                        break;
                    }
                }

                Logger.LogInformation($"Deleting related record '{selected.RecordName}'");
                // Marking happens before ClearSelected, so its new-only prompt, which checks
                // MarkedForDelete, is bypassed. The record is then remembered for Commit to delete
                // later.
                MarkForDelete();
                await ClearSelected().ConfigureAwait(false);
                _deleteSelected = selected;
                return true;
            });

            await msg.Hide().ConfigureAwait(false);

            // A false result means the selected record is still linked from a record other than
            // this editor's parent.
            if (!result)
            {
                await UserNotification.ShowWarning(
                    string.Format(StringResources.Link_CannotDeleteRelated, SelectedRecord.RecordName),
                    StringResources.CannotDelete);
            }
        }

        #endregion

        /// <summary>
        /// Runs the base commit first, so the trait data is saved before the pending related record
        /// is deleted. The field is reset afterwards so a later commit does not delete the same
        /// record again.
        /// </summary>
        public override async Task Commit()
        {
            await base.Commit();

            if (_deleteSelected != null)
            {
                Logger.LogDebug($"Deleting '{_deleteSelected.RecordName}'");
                await RecordDeletionManager.DeleteRecord(_deleteSelected, false);
                _deleteSelected = null;
            }
        }

        /// <summary>
        /// When set, the details screen opened by ViewSelected is chained to this message as its
        /// back stack entry.
        /// </summary>
        public RecordDetailsScreenMessage BackstackMessage { get; set; }

        private bool CanViewSelected()
        {
            if (SelectedRecord == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// If a back stack message exists, it is switched to the clean-on-main view context and
        /// hidden. The selected record's details screen is then shown, linked to that message.
        /// </summary>
        private async Task ViewSelected()
        {
            if (BackstackMessage != null)
            {
                BackstackMessage.ViewContext = ViewContext.CleanOnMain;
                await BackstackMessage.Hide();
            }

            var msg = new RecordDetailsScreenMessage(SelectedRecord.Record) { BackStackMessage = BackstackMessage };
            await msg.Show();
        }

        #region Search

        public ICommand ShowSearchDialogCommand
        {
            get { return _showSearchDialogCommand ??= new AsyncRelayCommand(ShowSearchDialog, CanShowSearch); }
        }

        /// <summary>
        /// Disabled only for new-only links, whose value can come only from a created record.
        /// </summary>
        private bool CanShowSearch()
        {
            if (NewOnly == true)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The + operators bind tighter than ??, so the title falls back to the record type name, a
        /// space and the trait name. With no description, type "Person" and trait "Owner" give
        /// "Person Owner". The dialog is kept in _searchMsg so OnSearchResultSelected can hide it.
        /// </summary>
        private Task ShowSearchDialog()
        {
            _searchMsg = new SearchDialogMessage(Search, Description ?? RecordTypeTrait?.RecordType.Name + " " + TraitName, null, null);
            return _searchMsg.Show();
        }

        public event EventHandler CompleteTask;

        /// <summary>
        /// Empty search text wants the Newest sort and non-empty text wants ClosestMatch. When the
        /// current sort differs, switching it is the only action taken. RunSearchAsync runs only
        /// when the sort already matches. Example: text "ab" with Newest selected switches to
        /// ClosestMatch and returns.
        /// </summary>
        private void RunSearch()
        {
            if (string.IsNullOrEmpty(SearchText) && Search.SelectedSortOption != SortOption.Newest)
            {
                Search.SelectSortOption(SortOption.Newest, true, true).SafeFireAndForget(Logger);
                return;
            }

            if (!string.IsNullOrEmpty(SearchText) && Search.SelectedSortOption != SortOption.ClosestMatch)
            {
                Search.SelectSortOption(SortOption.ClosestMatch, false, true).SafeFireAndForget(Logger);
                return;
            }

            Search.RunSearchAsync(false).SafeFireAndForget(Logger);
        }

        #endregion

        #region Clear

        /// <summary>
        /// Clears using the record currently linked, or passes null when nothing is selected.
        /// </summary>
        public async Task ClearSelected()
        {
            var data = SelectedRecord;
            await ClearSelected(data?.Record);
        }

        /// <summary>
        /// Runs on the UI thread. A new-only link still holding a record that isn't marked for
        /// deletion gets a prompt instead: delete the record, clear it (marking for deletion), or
        /// cancel. It then returns without clearing. Otherwise the link is marked, cleared, and
        /// this field is made the selected one.
        /// </summary>
        public async Task ClearSelected(Record data)
        {
            await App.InvokeOnUIAsync(async () =>
            {
                if (NewOnly == true && data != null && !MarkedForDelete)
                {
                    await UserNotification.ShowWarning(
                            string.Format(StringResources.Link_DeleteNameFormat, data.Name),
                            string.Format(StringResources.Link_DeleteTitleFormat, data.RecordType.Name),
                            NotificationAction.ForAction(ConfirmDelete, StringResources.Delete),
                            NotificationAction.ForAction(async () =>
                            {
                                MarkForDelete();
                                await ConfirmClear();
                            }, StringResources.Clear),
                            NotificationAction.NoOp(StringResources.Cancel));

                    return;
                }

                MarkForDelete();
                await ConfirmClear();

                // After clearing, the field becomes the selected field so the user can pick again.
                // This is skipped when it already is selected or no command is set.
                if (!IsSelected && SelectedCommand != null)
                {
                    await SelectedCommand.ExecuteAsync().ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Resets the selection, the search box text and the search's selected item together.
        /// Nulling SelectedRecord queues OnSelectedChanged, which restores the default keys and the
        /// trait icon.
        /// </summary>
        private Task ConfirmClear()
        {
            SelectedRecord = null;
            SearchText = null;
            return Search.UpdateSelected(null);
        }

        /// <summary>
        /// Enabled when not read-only and either a record is linked or the search view model still
        /// holds a selected result.
        /// </summary>
        private bool CanClearSelected()
        {
            if (ReadOnly)
            {
                return false;
            }

            if (SelectedRecord != null)
            {
                return true;
            }

            if (Search.Selected != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// With no record, the display falls back to the trait data's own text; otherwise the
        /// record name is shown.
        /// </summary>
        private void UpdateDisplayValue(Record value)
        {
            if (value == null)
            {
                DisplayValue = TraitData.DisplayText;
                return;
            }

            DisplayValue = value.Name;
        }

        #endregion

        #region New

        /// <summary>
        /// Needs a known target record type id and a link that does not accept existing records
        /// only.
        /// </summary>
        private bool CanShowNewForm()
        {
            if (RecordTypeId == null)
            {
                return false;
            }

            if (ExistingOnly)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// On the Juno platform the form is requested as a View. Elsewhere the type stays null, and
        /// the message keeps its default request type.
        /// </summary>
        private Task ShowNewFormDialog()
        {
            ScreenRequestType? type = null;
            if (App.Platform is ApplicationPlatform.Juno)
            {
                type = ScreenRequestType.View;
            }

            return ShowNewFormDialog(type);
        }

        /// <summary>
        /// Show a RecordForm for creating a new record 
        /// </summary>
        public async Task ShowNewFormDialog(ScreenRequestType? type)
        {
            // When OnLoadAsync has not set the target type, an error is logged and the type is
            // loaded from storage off the UI thread.
            if (TargetRecordType == null)
            {
                Logger.LogError($"RecordType was not loaded for trait: {Trait.Name}");
                await Task.Run(async () =>
                {
                    TargetRecordType = await Storage.LookupAsync<RecordType>(RecordTypeId);
                });
            }

            if (TargetRecordType == null)
            {
                Logger.LogError($"Failed to find a recordType for trait '{Trait.Name}' with recordType id: {RecordTypeId}");
                await UserNotification.ShowError(string.Format(StringResources.Link_FailedToLoadRecordType, Trait.Name), StringResources.Link_FailedToLoadRecordTypeTitle);
                return;
            }

            // OnCreateRecordClosed is a local function that captures msg. It runs when the form is
            // hidden; closing without a saved record leaves the current selection unchanged.
            var msg = GetCreateRecordMessage(type);
            msg.Hidden += OnCreateRecordClosed;
            await msg.Show().ConfigureAwait(false);

            void OnCreateRecordClosed(object x, AsyncEventArgs y)
            {
                if (msg.SavedRecord == null)
                {
                    return;
                }

                Logger.LogInformation(
                    $"Linking new record {msg.SavedRecord.Id} to {Record.Id} via {TraitName}");
                var savedViewModel = RecordViewModel.Create(msg.SavedRecord, Storage);

                // The new record becomes the only search result and then the selection. Assigning
                // it through the setter runs OnSelectedChanged, which links it.
                Search?.OverrideSearchResults([savedViewModel]);
                SelectedRecord = savedViewModel;
            }
        }

        /// <summary>
        /// Builds an edit message for the host's final record type only to collect the relationship
        /// fields that SetPrepopulatedData fills for that host.
        /// </summary>
        protected internal static IList<EditRecordMessage.PrepopulatedRelationshipField> 
            GetPrepopulatedData(EditRecordViewModel host)
        {
            var msg = new EditRecordMessage(host.FinalRecordType);
            EditRecordMessage.SetPrepopulatedData(msg, host);
            return msg.PrepopulatedRecords;
        }

        /// <summary>
        /// The search text becomes the new record's prepopulated name, so a name typed without a
        /// match carries into the form. Inside an EditRecordViewModel, the host's prepopulated data
        /// is used. Otherwise the current record alone is passed as the prepopulated relationship.
        /// The record type trait is set as the origin relationship field.
        /// </summary>
        protected internal EditRecordMessage GetCreateRecordMessage(
            ScreenRequestType? type = null)
        {
            var msg = new EditRecordMessage(TargetRecordType)
            {
                PrepopulatedName = SearchText, 
                Animation = AnimationType.Expand
            };
            if (type != null)
            {
                msg.Type = type.Value;
            }

            if (Parent is RecordValueEditor {RecordEditor: EditRecordViewModel host})
            {
                EditRecordMessage.SetPrepopulatedData(msg, host);
            }
            else
            {
                msg.PrepopulatedRecords = new List<EditRecordMessage.PrepopulatedRelationshipField>
                {
                    new(Record.ToImmutableObject(), null),
                };
            }

            msg.OriginRelationshipField = RecordTypeTrait;
            return msg;
        }

        #endregion

        /// <summary>
        /// Loads the target record type if needed, restores a previously linked record, sets the
        /// icon and colour, and limits search to the target type. When the type is unknown, every
        /// root record type is allowed. Errors are logged and swallowed so base.OnLoadAsync still
        /// runs. A load slower than 100 ms is logged as a warning.
        /// </summary>
        protected override async Task OnLoadAsync()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                if (TargetRecordType == null && RecordTypeId != null)
                {
                    TargetRecordType = await Storage.LookupAsync<RecordType>(RecordTypeId);
                }

                await LoadPreviouslySelectedRecordIfNecessary();

                if (!HasIcon)
                {
                    TraitIcon = TargetRecordType.GetIcon();
                }
                TraitIconColor = Color;

                var recordTypes = new List<RecordType>();
                if (TargetRecordType != null)
                {
                    recordTypes.Add(TargetRecordType);
                }
                else
                {
                    Logger.LogError($"No target record type ID found on {TraitName}. All root record types will be considered selectable");
                    // extraRecordTypes is the same list instance, so the root record types end up
                    // in recordTypes and are then applied as the search filter.
                    var extraRecordTypes = recordTypes;
                    extraRecordTypes.AddRange(await Storage.GetRootRecordTypes());
                }

                if (Search != null)
                {
                    Search.FilterOptions.AffixedFormFilters = recordTypes;
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Error loading {Trait?.Name} record type data view model after {sw.ElapsedMilliseconds}");
                Logger.LogError(e, e.Message);
            }

            await base.OnLoadAsync();

            if (sw.ElapsedMilliseconds > 100)
            {
                Logger.LogWarning($"Slow load: {TraitName} relationship with value {DisplayValue} took {sw.ElapsedMilliseconds} ms - {Parent.Record.Name}");
            }
        }

        /// <summary>
        /// Reuses the target record already held on the trait data when its id equals Value,
        /// avoiding a lookup. Otherwise Value is looked up, or nothing is selected when Value is
        /// null. SetSelected writes the backing field, so OnSelectedChanged does not run and the
        /// form is not advanced during load.
        /// </summary>
        private async Task LoadPreviouslySelectedRecordIfNecessary()
        {
            Record value;
            if (Value == TraitData.TargetRecordId && TraitData.TargetRecord != null)
            {
                value = TraitData.TargetRecord;
            }
            else
            {
                value = Value != null ? await Storage.LookupAsync<Record>(Value) : null;
            }
            if (value != null)
            {
                SetSelected(value);
                OnPropertyChanged(nameof(SelectedRecord));

                //prevent data reload with pre-filter info
                Search?.OverrideSearchResults([_selectedRecord]);
            }
        }

        /// <summary>
        /// Writes the selection into the trait data before saving and returns whether to save it.
        /// With no selection, values are emptied, the data is marked for delete, and
        /// ExistsInDatabase is returned. A selection that is marked for deletion and matches the
        /// stored target also empties values but returns false. Otherwise the deletion mark is
        /// removed and the base writes Value.
        /// </summary>
        protected internal override bool CommitToTraitData()
        {
            if (SelectedRecord == null)
            {
                MarkForDelete();
                TraitData.Values = Array.Empty<string>();
                return ExistsInDatabase;
            }

            if (MarkedForDelete && SelectedRecord.RecordId == TraitData.TargetRecordId)
            {
                Logger.LogInformation(
                    $"Relationship {TraitName}: {DisplayValue} is marked for deletion");
                TraitData.Values = Array.Empty<string>();
                return false;
            }

            MarkForDelete(false);

            base.CommitToTraitData();

            // Only standalone links keep the full target record on the trait data; list entries
            // skip this step.
            if (ParentArray == null)
            {
                TraitData.TargetRecord = SelectedRecord.Record;
            }

            // A bulk add with more than one origin record flags the parent record's metadata as a
            // bulk-add parent, creating the metadata when absent. The with expression builds a
            // copy rather than changing the existing metadata.
            if ((BulkSaveData?.Count ?? 0) > 1)
            {
                App.TrackEvent("bulk_add");
                Record.MetaData = ((Record.MetaData ?? new RecordMetaData()) with { IsBulkAddParent = true });
            }

            return true;
        }

        /// <summary>
        /// The base result is passed through unchanged; list entries that saved successfully also
        /// get a debug log with their id.
        /// </summary>
        protected override async Task<bool> CommitTraitDataToRecord(MutableLinkTraitData traitData)
        {
            var result = await base.CommitTraitDataToRecord(traitData);
            if (ParentArray != null && result)
            {
                Logger.LogDebug($"Saved list item {TraitName} with value {DisplayValue}. ID: {TraitData.Id}");
            }
            return result;
        }

        /// <summary>
        /// Id of a record to select the next time the link is invalidated; cleared once taken.
        /// </summary>
        public string? ExistingIdToLoad { get; set; }

        /// <summary>
        /// Selects the record of <see cref="ExistingIdToLoad"/> when one is set, and raises the
        /// changes of the selection so the field shows the current record.
        /// </summary>
        public void Invalidate()
        {
            // The id is cleared before the lookup starts, so repeated invalidations don't repeat
            // it. The lookup runs fire-and-forget, so the notifications below can fire before the
            // new record is selected.
            if (ExistingIdToLoad is { } id)
            {
                ExistingIdToLoad = null;
                SelectExisting(id).SafeFireAndForget(Logger);
            }

            OnPropertyChanged(nameof(SelectedRecord));
            OnPropertyChanged(nameof(HasSelected));
        }

        /// <summary>
        /// A record not found in storage is ignored. Assignment goes through the setter, so
        /// OnSelectedChanged runs as it does for a user pick.
        /// </summary>
        private async Task SelectExisting(string recordId)
        {
            if (await Storage.LookupAsync<Record>(recordId) is { } record)
            {
                SelectedRecord = RecordViewModel.Create(record, Storage);
            }
        }

        /// <summary>
        /// How the link picks its records, from the record type trait, falling back to the
        /// trait's own.
        /// </summary>
        public RelationshipMetaData? MetaData => RecordTypeTrait?.GetRelationshipMetaData();

        /// <summary>
        /// A link that completes its task asks the form to complete the task, which it does once
        /// every such link has a record.
        /// </summary>
        private Task CompleteIfTask() =>
            MetaData?.CompletesTask == true && Parent.RecordEditor is EditRecordViewModel form
                ? form.SaveAndCloseAsyncIf()
                : Task.CompletedTask;

        /// <summary>
        /// Without existing data, a new mutable trait data is built from the trait. Default, null,
        /// subsection and associated link types get a LinkTraitDataEditor. List gets a
        /// RelationshipListEditor and RelatedTable gets a RelatedTableEditor. Any other value
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static TraitDataEditor<MutableLinkTraitData> Create(IRecordValueEditor parent, LinkTraitData existingData)
        {
            var data = existingData == null
                ? new MutableLinkTraitData(parent.Trait)
                : new MutableLinkTraitData(existingData);

            switch (data.LinkType)
            {
                case TraitValueTypes.LinkValueTypes.Default:
                case null:
                    return new LinkTraitDataEditor(parent, data);
                case TraitValueTypes.LinkValueTypes.List:
                    return new RelationshipListEditor(parent, data);
                case TraitValueTypes.LinkValueTypes.Subsection:
                case TraitValueTypes.LinkValueTypes.Subsections:
                case TraitValueTypes.LinkValueTypes.AssociatedParent:
                case TraitValueTypes.LinkValueTypes.AssociatedChild:
                case TraitValueTypes.LinkValueTypes.AssociatedSibling:
                case TraitValueTypes.LinkValueTypes.AssociatedLookup:
                    return new LinkTraitDataEditor(parent, data);
                case TraitValueTypes.LinkValueTypes.RelatedTable:
                    return new RelatedTableEditor(parent, data);
                default:
                    throw new ArgumentOutOfRangeException(nameof(data.LinkType), data.LinkType,
                        $"Unexpected LinkValueType {data.LinkType}");

            }
        }

        public RecordViewModel SelectedRecord
        {
            get => _selectedRecord;
            // SetProperty returns false for an unchanged value, so reassigning the same view model
            // has no side effects. Otherwise OnSelectedChanged is handed to BeginInvokeOnUI.
            set
            {
                if (!SetProperty(ref _selectedRecord, value))
                {
                    return;
                }

                App.BeginInvokeOnUI(OnSelectedChanged);
            }
        }

        #region Bulk Add

        /// <summary>
        /// The first origin record becomes this link's selection and the whole list is stored.
        /// First throws on an empty list. The casts throw unless the parent is a RecordValueEditor
        /// inside an EditRecordViewModel.
        /// </summary>
        public void SetBulkAddData(IReadOnlyList<Record> bulkAddOriginData)
        {
            SetSelected(bulkAddOriginData.First());
            BulkSaveData = bulkAddOriginData.ToArray();

            //hook event to save these additional records after the origin has been saved
            var host = (RecordValueEditor) Parent;
            var form = (EditRecordViewModel) host.RecordEditor;
            form.Saved += OnRecordSaved;
        }

        /// <summary>
        /// Soft saves are ignored and leave the handler attached. On the first real save the
        /// handler detaches itself, so bulk data is handled once, and SaveBulkData is added as a
        /// handling task of that save.
        /// </summary>
        private void OnRecordSaved(object sender, HandledEventArgs e)
        {
            if (IsSoftSaving)
            {
                Logger.LogDebug("Ignoring bulk save because this is a soft save");
                return;
            }

            var host = (EditRecordViewModel) sender;
            host.Saved -= OnRecordSaved;

            e.AddHandlingTask(SaveBulkData, false);
        }

        /// <summary>
        /// Index 0 is the record already linked by SetBulkAddData, so cloning starts at 1. For 3
        /// origin records, records at indexes 1 and 2 each get a clone of the parent.
        /// </summary>
        private async Task SaveBulkData()
        {
            if (BulkSaveData.Count > 1)
            {
                Logger.LogInformation($"Bulk saving {BulkSaveData.Count} records");

                for (var i = 1; i < BulkSaveData.Count; i++)
                {
                    await SaveClonedInstance(BulkSaveData[i]);
                }
            }
            else
            {
                Logger.LogDebug("No bulk records to save");
            }
        }

        /// <summary>
        /// Copies the parent record and points every link trait data of the editable copy at the
        /// given origin record.
        /// </summary>
        private async Task SaveClonedInstance(Record origin)
        {
            var original = Parent.Record.ToImmutableObject();
            var cloned = original.Copy(true);

            var clonedMutable = await cloned.ToEditableObject();

                foreach (var kvp in clonedMutable.Data)
                {
                    var mutableData = kvp.Value;
                    if (mutableData is MutableLinkTraitData md)
                    {
                        md.TargetRecord = origin;
                    }
                }

            Logger.LogDebug($"Saving cloned '{original.RecordType.Name}' Original: {original.Name} Cloned: {cloned.Name}");
        }

        #endregion

        #region Private Properties

        private bool _invalidSelection;
        /// <summary>
        /// Set only when the search dialog has been shown; OnSearchResultSelected hides it when
        /// present.
        /// </summary>
        private SearchDialogMessage _searchMsg;
        /// <summary>
        /// Backing field. SetSelected and LoadPreviouslySelectedRecordIfNecessary write it directly
        /// to bypass OnSelectedChanged.
        /// </summary>
        private RecordViewModel _selectedRecord;
        /// <summary>
        /// Defaults to true. CanCreateNew additionally requires the link not to be existing-only.
        /// </summary>
        private bool _canCreateNew = true;

        #endregion

        #region Public Properties

        private ICommand _showSearchDialogCommand;

        public MenuItem SearchKey { get; set; }

        /// <summary>
        /// Null when no metadata was found. Every check compares it with true, so null behaves as
        /// false.
        /// </summary>
        public bool? NewOnly { get; set; }

        public bool ExistingOnly { get; set; }

        public override bool HasValue => HasSelected;

        public RecordType TargetRecordType { get; set; }

        public Record TargetRecord => SelectedRecord?.Record;

        /// <summary>
        /// Runs on the UI thread after each change of SelectedRecord. It first syncs Value and
        /// raises notifications, then lifts the deletion mark when a record is chosen again, then
        /// updates icon, colour, commands and keys. Only for a non-null selection does it go on to
        /// advance the form and possibly complete the task.
        /// </summary>
        private void OnSelectedChanged()
        {
            var selected = SelectedRecord;
            Value = selected?.RecordId;
            OnPropertyChanged(nameof(HasSelected));

            UpdateDisplayValue(selected?.Record);

            OnPropertyChanged(nameof(InvalidSelection));

            //stuff that depends on the selected value
            OnPropertyChanged(nameof(Color));
            // The view command is created lazily and may not exist yet, hence the null-conditional
            // call.
            _viewCommand?.InvalidateCanExecute();

            if (MarkedForDelete && selected != null)
            {
                Logger.LogDebug("User re-selected a relationship value.  Un-marking deletion flag");
                MarkForDelete(false);
            }

            if (selected != null)
            {
                TraitIcon = selected.Icon;
            }
            else
            {
                // Without a selection, the trait's own icon is used, or the default icon value
                // when there is no trait.
                TraitIcon = Trait?.GetIcon() ?? default;
            }

            TraitIconColor = Color;
            _clearSelectedCommand.InvalidateCanExecute();
            ActionKeys = selected == null ? _defaultKeys : _unlinkKeys;

            if (selected == null)
            {
                return;
            }

            // The form is advanced only after loading, so restoring a value never moves focus.
            if (IsLoaded)
            {
                GoNext().SafeFireAndForget(Logger); //advance form if relationship is selected
            }

            CompleteIfTask().SafeFireAndForget(Logger);
        }

        public bool HasSelected
        {
            get { return SelectedRecord != null; }
        }

        public SearchViewModel Search { get; private set; }

        /// <summary>
        /// The record type trait's related type takes precedence; the trait's own related type is
        /// the fallback.
        /// </summary>
        public string RecordTypeId => RecordTypeTrait.RelatedRecordTypeId ?? Trait.RelatedRecordTypeId;

        /// <summary>
        /// The text lives on the search view model, not on this editor, so it reads null without a
        /// search. The equality check avoids redundant notifications. InvalidSelection is raised
        /// too because it depends on this text.
        /// </summary>
        public string SearchText
        {
            get => Search?.SearchBoxText;
            set
            {
                if (Search == null)
                {
                    return;
                }

                if (Search.SearchBoxText == value)
                {
                    return;
                }

                Search.SearchBoxText = value;
                OnPropertyChanged(nameof(SearchText));
                OnPropertyChanged(nameof(InvalidSelection));
            }
        }

        public AsyncRelayCommand NewRecordCommand { get; set; }

        public AsyncRelayCommand ClearSelectedCommand
        {
            get { return _clearSelectedCommand ??= new AsyncRelayCommand(ClearSelected, CanClearSelected); }
        }

        /// <summary>
        /// Typed text with no linked record is always invalid: text "Smi" with nothing picked gives
        /// true. Otherwise the stored flag decides.
        /// </summary>
        public bool InvalidSelection
        {
            get
            {
                if (!string.IsNullOrEmpty(SearchText) && SelectedRecord == null)
                {
                    return true;
                }

                return _invalidSelection;
            }
            set { SetProperty(ref _invalidSelection, value); }
        }

        public IList<Record> BulkSaveData { get; private set; }

        public AsyncRelayCommand ShowWarningCommand
        {
            // Created on first use; ShowWarning does nothing unless InvalidSelection is true.
            get { return _showWarningCommand ??= new AsyncRelayCommand(ShowWarning); }
        }

        public bool CanCreateNew
        {
            get => _canCreateNew && !ExistingOnly;
            set => SetProperty(ref _canCreateNew, value);
        }

        public string Color
        {
            // Uses the selected record's form colour first, then the target record type's colour,
            // and null if neither is set.
            get { return SelectedRecord?.FormColor ?? TargetRecordType?.Color; }
        }

        /// <summary>
        /// Whether we should show the text box, create new, and find existing buttons 
        /// </summary>
        public bool ShowFindExistingButton
        {
            // Hidden once a record is linked, and always hidden for new-only links.
            get
            {
                if (HasSelected)
                {
                    return false;
                }

                if (NewOnly == true)
                {
                    return false;
                }

                return true;
            }
        }

        public bool ShowCreateNewButton
        {
            // Hidden when creation is switched off, for existing-only links, or once a record is
            // linked.
            get
            {
                if (!CanCreateNew)
                {
                    return false;
                }

                if (ExistingOnly)
                {
                    return false;
                }

                if (HasSelected)
                {
                    return false;
                }

                return true;
            }
        }

        private AsyncRelayCommand _showWarningCommand;

        #endregion

        #region Behavior

        /// <summary>
        /// Handles a picked search result. An open search dialog is hidden first. With no dialog
        /// and a list link type, the parent list handles it first, and a true from it returns at
        /// once without changing this selection. A null result clears the selection and returns
        /// false.
        /// </summary>
        public async Task<bool> OnSearchResultSelected(RecordViewModel result)
        {
            if (_searchMsg != null)
            {
                await _searchMsg.Hide().ConfigureAwait(false);
            }
            else if(TraitData.LinkType == TraitValueTypes.LinkValueTypes.List)
            {
                var modifyCollection = await ParentArray.OnSearchResultSelected(result);
                if (modifyCollection) { return true; }
            }

            if (result == null)
            {
                SelectedRecord = null;
                return false;
            }

            SelectedRecord = result;
            return true;
        }

        /// <summary>
        /// Like SetSelected, but also raises the notifications that OnSelectedChanged would. Ids
        /// not found in storage are ignored.
        /// </summary>
        public async Task SetPreexistingValue(string targetRecordId)
        {
            var result = await Storage.LookupAsync<Record>(targetRecordId);
            if (result != null)
            {
                SetSelected(result);
                OnPropertyChanged(nameof(HasSelected));
                OnPropertyChanged(nameof(InvalidSelection));
                OnPropertyChanged(nameof(Color));
            }
        }

        /// <summary>
        /// Update <see cref="SelectedRecord"/> temporarily for display purposes until editing is complete.
        /// 
        /// Useful for nested forms
        /// </summary>
        public void SetSelected(Record match)
        {
            // The record type is taken from the record when none is known yet, so later colour and
            // search filters have a type.
            if (TargetRecordType == null)
            {
                TargetRecordType = match.RecordType;
            }

            // Writing the field skips the setter, so OnSelectedChanged, GoNext and task completion
            // do not run. Value and the keys are updated here by hand instead.
            _selectedRecord = RecordViewModel.Create(match, Storage);
            Value = match.Id;

            ActionKeys = _unlinkKeys;
            UpdateDisplayValue(match);
            OnPropertyChanged(nameof(SelectedRecord));
        }

        /// <summary>
        /// Details are always available. With a linked record they open it; otherwise the base
        /// behaviour runs.
        /// </summary>
        protected override bool CanViewDetails()
        {
            return true;
        }

        protected override Task ViewDetails()
        {
            if (SelectedRecord != null)
            {
                return ViewSelected();
            }

            return base.ViewDetails();
        }
        /// <summary>
        /// When the field gets focus with nothing linked, a search is started, except for new-only
        /// links.
        /// </summary>
        internal protected override async Task OnSelected()
        {
            await base.OnSelected();
            if (SelectedRecord == null)
            {
                if (NewOnly != true)
                {
                    RunSearch();
                }
            }
        }

        /// <summary>
        /// Offers to create a new record of the target type when the typed text matched nothing;
        /// Cancel does nothing.
        /// </summary>
        private async Task ShowWarning()
        {
            if (InvalidSelection)
            {
                await UserNotification.ShowWarning(
                    string.Format(StringResources.Link_NoMatchFormat, TargetRecordType.Name, SearchText),
                    StringResources.Link_NoMatchTitle,
                    NotificationAction.ForCommand(NewRecordCommand, StringResources.CreateNew),
                    NotificationAction.NoOp(StringResources.Cancel));
            }
        }

        #endregion

        /// <summary>
        /// HasSelected changes also notify both button visibility properties, since each depends on
        /// it. The nested calls use other names, so the recursion stops after one level.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(HasSelected))
            {
                OnPropertyChanged(nameof(ShowFindExistingButton));
                OnPropertyChanged(nameof(ShowCreateNewButton));
            }
        }

        /// <summary>
        /// A single value is returned as that string; zero or several values return the values
        /// collection.
        /// </summary>
        public override object GetRawValue()
        {
            if (TraitData.ValuesCount == 1)
            {
                return TraitData.Value;
            }

            return TraitData.Values;
        }

        public override bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        #region Filtering

        /// <summary>
        /// Filter values are converted to strings and compared with the linked record id. Equal
        /// with "r1" is true only when the selected id is "r1", and with nothing selected a null
        /// filter value also gives true. Contains shares the NotEqual branch. Other comparisons,
        /// and failed conversions, fall through to the base.
        /// </summary>
        protected override bool? InternalEvaluateCondition(TraitFilter filter)
        {
            try
            {
                string value = null;
                if (filter.Value != null)
                {
                    value = Convert.ToString(filter.Value);
                }

                switch (filter.Comparison)
                {
                    case Comparison.Equal:
                        return SelectedRecord?.RecordId == value;
                    case Comparison.Contains:
                    case Comparison.NotEqual:
                        return value != SelectedRecord?.RecordId;
                    case Comparison.IsNotNullOrEmpty:
                        return SelectedRecord != null;
                    case Comparison.IsNullOrEmpty:
                        return SelectedRecord == null;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(
                    $"Failed to convert filter {filter.DisplayName} value {filter.Value} to bool{Environment.NewLine}{e.Message}");
            }

            return base.InternalEvaluateCondition(filter);
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Explicit interface implementation that exposes the editor's logger to renderer code.
        /// </summary>
        Microsoft.Extensions.Logging.ILogger ITraitDataRenderer.Logger { get => Logger; }

        #endregion
    }
}
