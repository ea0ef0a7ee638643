/*
 * Edits a multi-valued link trait in which each value is a LinkTraitDataEditor pointing at one
 * related record. A link is added in one of two ways: picking an existing record from a search
 * dialog (ShowAddRelationship, then OnSearchResultSelected, then AddLink), or soft-saving the host
 * record and opening a create form whose saved record is then linked (ShowNewFormDialog,
 * TrySoftSave, AddLink). AllowNew and AllowExisting are derived from the relationship metadata and
 * decide whether the two commands can run. For new-records-only relationships, removing a link can
 * queue the linked record for deletion, and Commit or OnDeleteSoftSave later drains that queue.
 * Options, Search and TargetRecordType are set by OnLoadAsync, so they are unset before the editor
 * loads.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using System.Windows.Input;

namespace Galsanex.ViewModel.TraitDataValues.Editors
{
    public class RelationshipListEditor : TraitDataArrayEditor<MutableLinkTraitData, LinkTraitData, string>, ISearchViewModelParent
    {
        /// <summary>
        /// Null when the host has no record type trait, so every read of it goes through a
        /// null-conditional and then treats the missing flag as not set.
        /// </summary>
        private readonly RelationshipMetaData _meta;
        private RecordListOptions _options;

        /// <summary>
        /// The link options come from the record type trait, falling back to the trait's own.
        /// </summary>
        public RelationshipListEditor(IRecordValueEditor host, MutableLinkTraitData traitData) : base(host, traitData)
        {
            _meta = host.RecordTypeTrait?.GetRelationshipMetaData();
        }

        /// <summary>
        /// What the list offers, set when the editor loads.
        /// </summary>
        public RecordListOptions Options
        {
            get => _options;
            private set => SetProperty(ref _options, value);
        }

        /// <summary>
        /// Uses the record type trait's related type id and falls back to the trait's own id when
        /// the record type trait or its value is null.
        /// </summary>
        public string RelatedRecordTypeId => RecordTypeTrait?.RelatedRecordTypeId ?? Trait.RelatedRecordTypeId;

        /// <summary>
        /// Set only at the end of OnLoadAsync; TryRemove reads its Name for the delete confirmation
        /// title.
        /// </summary>
        public RecordType TargetRecordType { get; private set; }

        private CommunityToolkit.Mvvm.Input.AsyncRelayCommand? _addRelationshipCommand;
        private CommunityToolkit.Mvvm.Input.AsyncRelayCommand? _newRecordCommand;
        public CommunityToolkit.Mvvm.Input.AsyncRelayCommand NewRecordCommand => _newRecordCommand ??=
            new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(ShowNewFormDialog, CanShowNewFormDialog);

        /// <summary>
        /// Keeps the most recently opened search dialog so that OnSearchResultSelected can hide it
        /// before linking.
        /// </summary>
        private SearchDialogMessage? _searchMsg;

        /// <summary>
        /// Records chosen for deletion in TryRemove; they are deleted and the list is cleared each
        /// time DeleteRemovedRelationships runs.
        /// </summary>
        private readonly List<Record> _relationshipsPendingDelete = new();

        public MenuItem SearchKey { get; }
        public SearchViewModel Search { get; private set; }

        public CommunityToolkit.Mvvm.Input.AsyncRelayCommand AddRelationshipCommand => _addRelationshipCommand ??=
            new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(ShowAddRelationship, CanAddRelationship);

        /// <summary>
        /// If <see cref="RelationshipMetaData.NewRecordsOnly"/> is true, then the property to backing data field only allows new records to
        /// be created, and preexisting records cannot be linked. If false, then preexisting records can be linked.
        /// </summary>
        public bool AllowExisting => _meta?.NewRecordsOnly == true && _meta?.ExistingRecordsOnly != true ? false : true;
        /// <summary>
        /// If <see cref="RelationshipMetaData.ExistingRecordsOnly"/>, then the property to backing data field only allows preexisting records to
        /// be linked, and new records cannot be created. If false, then new records can be created.
        /// </summary>
        public bool AllowNew => _meta?.ExistingRecordsOnly == true && _meta?.NewRecordsOnly != true ? false : true;

        /// <summary>
        /// Only items that are LinkTraitDataEditor, in list order; AddLink and ShowNewFormDialog
        /// rely on this order for first and last.
        /// </summary>
        public IEnumerable<LinkTraitDataEditor> Links => ValuesSource.Items.OfType<LinkTraitDataEditor>();

        /// <summary>
        /// A null result returns false and leaves the dialog open; otherwise the dialog is hidden
        /// and true is returned even when AddLink rejects a duplicate.
        /// </summary>
        public async Task<bool> OnSearchResultSelected(RecordViewModel result)
        {
            if (result is null)
                return false;
            if (_searchMsg is not null)
                await _searchMsg.Hide().ConfigureAwait(false);
            await AddLink(result).ConfigureAwait(false);
            return true;
        }

        protected override bool CanViewDetails() => ValuesCount > 0;

        protected override Task ViewDetails()
        {
            // Only the single-value case is delegated to that link's own details command; with two
            // or more values nothing is opened and an error is logged.
            if (ValuesCount == 1 && ValuesSource.Items.First() is LinkTraitDataEditor first
                && first.ViewDetailsCommand.CanExecute(null))
            {
                return first.ViewDetailsCommand.ExecuteAsync();
            }
            else
            {
                Logger.LogError("To-do if this is happening then we need to implement a way to select which related data to view");
            }
            return Task.CompletedTask;
        }

        protected override async Task OnLoadAsync()
        {
            await base.OnLoadAsync();
            Logger.LogDebug("Configuring relationship editor options");
            // Starts from the Update flag set and then clears record editing and record deletion,
            // so the list can change links but not the linked records themselves.
            Options = RecordListOptions.Update;
            Options &= ~RecordListOptions.CanEdit;
            Options &= ~RecordListOptions.CanDeleteRecord;

            // A non-blank Description turns search off and Search is not created here, so commands
            // that use Search create it when needed or skip it when it is missing.
            if (Description is { } && !string.IsNullOrWhiteSpace(Description))
            {
                Options &= ~RecordListOptions.CanSearch;
            }
            else
            {
                Search = new SearchViewModel(this, App, Storage, Logger);
                Options |= RecordListOptions.CanSearch;
            }

            // Looked up after the search setup, using RelatedRecordTypeId, so the related type's
            // name is available for removal prompts.
            TargetRecordType = await Storage.LookupAsync<RecordType>(RelatedRecordTypeId);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Search may be null when a Description disabled search and no add dialog was ever
                // opened.
                Search?.Dispose();
            }
        }

        protected override TraitDataArrayItemEditor<MutableLinkTraitData, LinkTraitData, string> CreateEditor(string value, bool isNew)
        {
            // The isNew flag is ignored and every value gets a LinkTraitDataEditor; the casts
            // after Add elsewhere in this class rely on that.
            return new LinkTraitDataEditor(this, value);
        }


        private bool CanShowNewFormDialog()
        {
            if (!AllowNew)
                return false;
            return true;
        }

        private async Task ShowNewFormDialog()
        {
            // The progress message is hidden on both the failure path and the success path before
            // any other dialog appears.
            var cpm = await ProgressMessage.ShowAsync().ConfigureAwait(false);
            Logger.LogDebug("Attempting soft save before adding new relationship");
            var trySoftSave = await TrySoftSave().ConfigureAwait(false);
            if (trySoftSave is false)
            {
                Logger.LogWarning("Soft save failed");
                await cpm.Hide();
                return;
            }

            // Reuses the first existing link editor to build the create message instead of always
            // appending one; Add is called only when the list is empty.
            var created = Links.FirstOrDefault();
            if (created is null)
                created = (LinkTraitDataEditor)await Add();
            // Desktop requests a popup screen; other platforms pass null.
            var recordCreate = created.GetCreateRecordMessage(App.Platform == ApplicationPlatform.Desktop ? ScreenRequestType.Popup : null);

            // Runs after the create form closes; a cancelled form has no SavedRecord and links
            // nothing, while a saved one replaces the search results with the new record and is
            // linked.
            recordCreate.AfterHidden(async m =>
            {
                if (m.SavedRecord is not null)
                {
                    Logger.LogInformation($"Linking new record {m.SavedRecord.Id} to {Record.Id} via {TraitName} (list)");
                    var record = RecordViewModel.Create(m.SavedRecord, Storage);
                    Search?.OverrideSearchResults([record]);
                    await AddLink(record).ConfigureAwait(false);
                }
            });

            await cpm.Hide().ConfigureAwait(false);
            await recordCreate.Show().ConfigureAwait(false);
        }

        private async Task<bool> TrySoftSave()
        {
            return await TrySoftSave(this);
        }

        /// <summary>
        /// Returns true at once when the host is already in edit mode; otherwise it saves the
        /// outermost record, and it returns false after warning the user when that record cannot be
        /// saved.
        /// </summary>
        internal static async Task<bool> TrySoftSave(TraitDataEditor vm)
        {
            var logger = vm.Logger;
            var traitName = vm.TraitName;
            var host = vm.Parent.RecordEditor;
            if (host.IsEdit)
                return true;

            logger.LogInformation(host.FinalRecordType?.Name + " recordType data will be saved to allow adding a new " + traitName + " relationship");
            // Climbs from a subsection editor to its top parent so the whole record is validated
            // and saved, not just the nested part.
            while (host.PresentAsSubsection && host.SubsectionParent is not null)
                host = host.SubsectionParent;

            if (!host.CanSave())
            {
                logger.LogWarning("Parent record cannot be saved, so a new relationship cannot be added");
                await UserNotification.ShowWarning(StringResources.Relationship_FormDataMustBeValid, StringResources.Relationship_InvalidDataTitle);
                return false;
            }

            logger.LogDebug($"Saving {host.FinalRecordType?.Name} to allow adding {traitName} relationship");
            // Awaits SoftSave on a thread-pool task, passing an empty string.
            await Task.Run(async () => await host.SoftSave(""));
            return true;
        }

        private bool CanAddRelationship()
        {
            // AllowExisting is false only when NewRecordsOnly is true and ExistingRecordsOnly is
            // not; with both flags true AllowExisting stays true, but the next check still blocks
            // adding.
            if (!AllowExisting)
                return false;
            if (_meta?.NewRecordsOnly == true)
                return false;
            return true;
        }

        private Task ShowAddRelationship()
        {
            // Created here when OnLoadAsync skipped it because a Description was set.
            Search ??= new SearchViewModel(this, App, Storage, Logger);
            // The dialog title is the Description when present, otherwise "Add", the record type
            // name and the trait name.
            _searchMsg = new SearchDialogMessage(Search, this.Description ?? $"Add {RecordTypeTrait?.RecordType.Name} {TraitName}");

            // Runs an initial search only when there are no results yet, without awaiting it; any
            // failure is routed to the Logger.
            if (Search.SearchResults is null || Search.SearchResults.Count == 0)
                Search.RunSearchAsync(false).SafeFireAndForget(Logger);

            return _searchMsg.Show();
        }

        public async Task AddPreexistingLink(string targetRecordId)
        {
            var match = await Storage.LookupAsync<Record>(targetRecordId);
            // An unknown id is ignored silently, and the AddLink result is not used.
            if (match is null)
                return;

            var result = new RecordViewModel(match, Storage);
            var added = await AddLink(result);
        }

        internal protected async Task<bool> AddLink(RecordViewModel result)
        {
            // Duplicates are matched by RecordId; a match shows a warning toast and returns false
            // without changing the list.
            var matching = Links.FirstOrDefault(m => m.SelectedRecord?.RecordId == result.RecordId);
            if (matching is not null)
            {
                await ToastNotification.ShowWarning(result.RecordName + " " + StringResources.Relationship_AlreadyLinked);
                return false;
            }

            // Fills a trailing empty editor before appending; for links [A, empty] the result goes
            // into the empty slot, while for [A, B] a third editor is added.
            var last = Links.LastOrDefault();
            if (last?.HasSelected == false)
            {
                last.SelectedRecord = result;
            }
            else
            {
                var added = (LinkTraitDataEditor)await Add();
                added.SelectedRecord = result;
            }
            return true;
        }

        internal protected override async Task OnDeleteSoftSave()
        {
            // Queued records are deleted before the base soft save runs.
            await DeleteRemovedRelationships();
            await base.OnDeleteSoftSave();
        }

        public override bool HasDefaultEmptyEditor => false;

        public override async Task<bool> TryRemove(TraitDataArrayItemEditor<MutableLinkTraitData, LinkTraitData, string> toRemove)
        {
            var removed = (LinkTraitDataEditor)toRemove;
            // An editor with no selected record is simply removed.
            if (removed.SelectedRecord is null)
            {
                return await base.TryRemove(toRemove).ConfigureAwait(false);
            }
            else if (_meta?.NewRecordsOnly == true)
            {
                // For new-records-only links the user chooses Delete (queue the record for
                // deletion and drop the link), Remove link (drop the link only) or Cancel.
                var confirm = await UserNotification.ShowWarning(
                    string.Format(StringResources.Link_DeleteLinkConfirmFormat, TargetRecordType.Name), 
                    string.Format(StringResources.Link_DeleteDisplayValueFormat, toRemove.DisplayValue), 
                    NotificationAction.ForAction(async () =>
                    {
                        _relationshipsPendingDelete.Add(removed.SelectedRecord.Record);
                        // When this is the last value, the editor is kept and only its selection
                        // is cleared, so the list never goes empty this way.
                        if (this.ValuesCount <= 1)
                            removed.SelectedRecord = null;
                        else
                            await base.TryRemove(toRemove);
                    }, StringResources.Delete, isDestructive: true),
                    NotificationAction.ForAction(async () =>
                    {
                        if (this.ValuesCount <= 1)
                            removed.SelectedRecord = null;
                        else
                            await base.TryRemove(toRemove);
                    }, StringResources.Link_RemoveLink, isDestructive: true),
                    NotificationAction.NoOp(StringResources.Cancel));
                // Returns false at once because any removal happens later, inside the chosen
                // dialog action.
                return false;
            }

            return await base.TryRemove(toRemove).ConfigureAwait(false);
        }

        public async override Task Commit()
        {
            // The base commit runs first, and the queued linked records are deleted after it.
            await base.Commit();
            await DeleteRemovedRelationships();
        }

        private async Task DeleteRemovedRelationships()
        {
            foreach (var record in _relationshipsPendingDelete)
            {
                var name = record.Name;
                Logger.LogInformation("Deleting newly created linked record: '" + name + "'");
                // A failed deletion is logged with the count of related records and shown as an
                // error toast; the loop continues with the next record.
                var (deleted, deletedrecords) = await RecordDeletionManager.DeleteRecord(record, Storage);
                if (deleted)
                {
                    Logger.LogDebug($"Successfully deleted related {TraitName} record {name}");
                }
                else
                {
                    Logger.LogError($"Failed to deleted related {TraitName} record {name} because there were {deletedrecords?.Count} related records");
                    await ToastNotification.ShowError(string.Format(StringResources.RelationshipList_FailedToDeleteFormat, name));
                }
            }

            // Cleared whether or not each deletion succeeded, so failed records are not retried on
            // the next commit.
            _relationshipsPendingDelete.Clear();
        }
    }
}
