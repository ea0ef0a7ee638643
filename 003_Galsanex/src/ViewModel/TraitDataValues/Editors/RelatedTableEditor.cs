/*
 * Edits a link trait that lists the records of a related record type connected to the current
 * record, by hosting a search view model filtered to that type and to the parent record. Loading
 * resolves the related type, builds the search with some multi-select menu items removed, and
 * subscribes to its preview event; the first refresh then sets alphabetical sort and selects all
 * columns once. Opening an existing result or adding a new one goes through an edit message, and
 * after it closes the search is invalidated, the count text recomputed and the saved record's row
 * rebuilt if it is on the loaded page. Records added while a soft save is pending are tracked and
 * deleted if that soft save is aborted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Humanizer;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public class RelatedTableEditor(IRecordValueEditor parent, MutableLinkTraitData data) : TraitDataEditor<MutableLinkTraitData>(parent, data), ISearchViewModelParent
{
    /// <summary>
    /// The related type id on the parent's record type trait takes precedence; the trait's own id
    /// is used only when that one is null.
    /// </summary>
    private readonly string _relatedTableRecordTypeId = parent.RecordTypeTrait.RelatedRecordTypeId ?? data.Trait.RelatedRecordTypeId;
    /// <summary>
    /// Records saved through the add dialog, kept so OnDeleteSoftSave can delete them again.
    /// </summary>
    private List<Record> _added;
    private AsyncRelayCommand _addNewDataCommand;
    /// <summary>
    /// Set once EnsureSearchViewModelInitialized has applied the sort and column setup, so that
    /// setup runs only once per editor.
    /// </summary>
    private bool _initialized;
    private IRecord _origin;
    private RecordType _relatedTableType;
    private SearchViewModel _searchViewModel;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Without a search there is no event subscription to remove, so only the base disposal
            // runs.
            if (SearchViewModel == null)
            {
                base.Dispose(disposing);
                return;
            }

            // The handler is detached before disposal so the search no longer calls back into this
            // editor.
            SearchViewModel.PreviewSearchComplete -= PreviewWhenSearchCompleted;
            SearchViewModel.Dispose();
            SearchViewModel = null;
        }

        base.Dispose(disposing);
    }

    public RecordType RelatedTableType
    {
        get => _relatedTableType;
        set
        {
            // AddText depends on the type name, so its change is raised only when the type really
            // changes.
            if (!SetProperty(ref _relatedTableType, value))
            {
                return;
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(AddText));
        }
    }

    public SearchViewModel SearchViewModel
    {
        get => _searchViewModel;
        set => SetProperty(ref _searchViewModel, value);
    }

    /// <summary>
    /// A missing search or an unknown total count both count as no value.
    /// </summary>
    public override bool HasValue => SearchViewModel?.TotalResultCount > 0;

    public AsyncRelayCommand AddNewDataCommand => _addNewDataCommand ??= new AsyncRelayCommand(ShowAddNewDataDialog);

    public IRecord Origin
    {
        get
        {
            // Cached on first read, so later replacement of Parent.Record is not picked up.
            return _origin ??= Parent.Record;
        }
    }

    public string AddText
    {
        get
        {
            // For a related type named "Tasks", Singularize gives "Task", which is placed into the
            // format string.
            return RelatedTableType == null
                ? StringResources.RelatedTable_AddRecord
                : string.Format(StringResources.RelatedTable_AddRecordFormat, RelatedTableType.Name.Singularize());
        }
    }

    /// <summary>
    /// Returns false only for a null result; otherwise true once the edit screen has been shown,
    /// whether or not it is saved.
    /// </summary>
    public async Task<bool> OnSearchResultSelected(RecordViewModel result)
    {
        if (result == null)
        {
            return false;
        }

        // Desktop opens the record as a page and other platforms as a sheet, with relationship
        // fields prefilled from the host editor.
        EditRecordMessage editRecordMessage = new(result.Record.RecordType, result.Record)
        {
            Type = ((IApplicationPlatformProvider)App).Platform == ApplicationPlatform.Desktop
                ? ScreenRequestType.Page
                : ScreenRequestType.Sheet,
            PrepopulatedRecords = GetPrepopulatedData()
        };

        editRecordMessage.AfterHidden(async m =>
        {
            // On save the count is refreshed and the saved record's row rebuilt; on cancel the
            // selection is cleared instead.
            if (m.Saved)
            {
                await InvalidateSearchAndDisplayValue();
                
                // Refresh if it's in the current page
                var viewModel = SearchViewModel.SearchResultsSource.Items.FirstOrDefault(r => r.RecordId == m.SavedRecord.Id);
                if (viewModel?.RowData != null)
                {
                    viewModel.RowData.ResetRow();
                    await viewModel.RowData.CreateRowAsync();
                }
            }
            else if (SearchViewModel != null)
            {
                await SearchViewModel.UpdateSelected(null);
            }
        });

        await editRecordMessage.Show().ConfigureAwait(false);
        return true;
    }

    public override object GetRawValue()
    {
        // After a commit with results present, Values is an empty list.
        return TraitData?.Values;
    }

    protected override async Task OnLoadAsync()
    {
        // The type is looked up only on the first load; later loads reuse it. The following lines
        // read it without a null check.
        RelatedTableType ??= await Storage.LookupAsync<RecordType>(_relatedTableRecordTypeId);
        TraitIconColor = RelatedTableType.Color;
        TraitIcon = RelatedTableType.GetIcon();

        if (SearchViewModel == null)
        {
            // Results are pinned to the related type, can be selected, and the total count is
            // fetched when the result limit is hit.
            SearchViewModel = new SearchViewModel(this, App, Storage, Logger)
            {
                FilterOptions =
                {
                    AffixedFormFilters = [RelatedTableType]
                },
                CanResultsBeSelected = true,
                FetchTotalResultCountIfLimitHit = true
            };
            // Restricts results to records related to the parent record, passed as an immutable
            // copy.
            await SearchViewModel.FilterOptions.SetOriginRecordFilter(Parent.Record.ToImmutableObject());
            if (SearchViewModel.SelectionViewModel.SelectedMenuItems != null)
            {
                // Removes the View, Add, Feed and Edit actions from the multi-select menu of this
                // embedded search.
                SearchViewModel.SelectionViewModel.SelectedMenuItems.Remove(SearchViewModel.SelectionViewModel.SelectedMenuItems.FirstOrDefault(f => f.Key == RecordMultiSelectViewModel.MenuItems.View));
                SearchViewModel.SelectionViewModel.SelectedMenuItems.Remove(SearchViewModel.SelectionViewModel.SelectedMenuItems.FirstOrDefault(f => f.Key == RecordMultiSelectViewModel.MenuItems.Add));
                SearchViewModel.SelectionViewModel.SelectedMenuItems.Remove(SearchViewModel.SelectionViewModel.SelectedMenuItems.FirstOrDefault(f => f.Key == RecordMultiSelectViewModel.MenuItems.Feed));
                SearchViewModel.SelectionViewModel.SelectedMenuItems.Remove(SearchViewModel.SelectionViewModel.SelectedMenuItems.FirstOrDefault(f => f.Key == RecordMultiSelectViewModel.MenuItems.Edit));
            }
        }

        // Each preview of results triggers a refresh of the column data for those rows.
        SearchViewModel.PreviewSearchComplete += PreviewWhenSearchCompleted;

        await base.OnLoadAsync();
    }

    private async Task InvalidateSearchAndDisplayValue()
    {
        if (SearchViewModel == null)
        {
            return;
        }

        await EnsureSearchViewModelInitialized();
        await SearchViewModel.InvalidateSearch(false);

        if (SearchViewModel.SearchResults == null)
        {
            return;
        }

        // The count shown is the total number of matching search results.
        var totalRelatedRecordCount = (int)(SearchViewModel.TotalResultCount ?? SearchViewModel.SearchResults.Count);
        UpdateDisplayValue(totalRelatedRecordCount);
    }

    private void UpdateDisplayValue(int totalRelatedRecordCount)
    {
        if (totalRelatedRecordCount > 0)
        {
            // A count of 1 uses the singular format and any larger count the plural one; zero
            // clears the text.
            DisplayValue = string.Format(System.Globalization.CultureInfo.CurrentCulture, totalRelatedRecordCount == 1 ? StringResources.RelatedTable_RelatedRecordFormat : StringResources.RelatedTable_RelatedRecordsFormat, totalRelatedRecordCount);
            Logger.LogDebug($"{Origin?.Name} has a related {RelatedTableType.Name} table that contains {DisplayValue}");
        }
        else
        {
            DisplayValue = "";
        }
    }

    protected internal override async Task OnDeleteSoftSave()
    {
        await base.OnDeleteSoftSave();
        // Only records created through this editor's add dialog are deleted here.
        if (_added != null)
        {
            foreach (var record in _added)
            {
                Logger.LogDebug($"Deleting {record.Name} because the soft save was aborted");
                await RecordDeletionManager.DeleteRecord(record, Storage);
            }
            // Emptied so a later abort does not try to delete the same records again.
            _added.Clear();
        }
    }

    public async Task OnShow()
    {
        // The search filters by the origin record, so pending parent changes are soft-saved first;
        // if that fails the search is left untouched.
        if (Parent.Record.GetHasChanges())
        {
            Logger.LogDebug("Saving parent to allow adding related table data");
            var saved = await RelationshipListEditor.TrySoftSave(this);
            if (!saved)
            {
                Logger.LogWarning($"Record '{Parent.Record.Name}' is not saved with an ID so related table search will not be invalidated");
                return;
            }
        }

        await InvalidateSearchAndDisplayValue();
    }

    /// <summary>
    /// An async void event handler; the actual work is passed to e.HandleAsync. The column selector
    /// is read before any await.
    /// </summary>
    private async void PreviewWhenSearchCompleted(object sender, PreviewSearchCompletedEventArgs e)
    {
        var columnSelector = SearchViewModel.ColumnsSelector;
        var dataToRefresh = e.SearchResults.ToList();
        // An empty result set needs no refresh and leaves the event unhandled.
        if (!dataToRefresh.Any())
        {
            return;
        }

        await e.HandleAsync(async () =>
        {
            await EnsureSearchViewModelInitialized();
            await RefreshTableRowData(dataToRefresh, columnSelector);
        });
    }

    private static async Task RefreshTableRowData(List<RecordViewModel> dataToRefresh, ColumnSelectorViewModel columnSelector)
    {
        foreach (var item in dataToRefresh)
        {
            await columnSelector.InvalidateRowColumnData(item);
        }
    }

    private async Task EnsureSearchViewModelInitialized()
    {
        if (SearchViewModel == null)
        {
            return;
        }

        if (!_initialized)
        {
            // The sort is changed only when it differs, avoiding an extra search.
            if (SearchViewModel.SelectedSortOption != SortOption.Alphabetical)
            {
                await SearchViewModel.SelectSortOption(SortOption.Alphabetical).ConfigureAwait(false);
            }

            // Columns are selected from the parent record's type.
            await SearchViewModel.ColumnsSelector.SelectAll(Parent.Record.RecordType);

            _initialized = true;
        }
    }

    private async Task ShowAddNewDataDialog()
    {
        // Prefilled fields and the subsection parent both need the host to be a RecordValueEditor.
        if (Parent is not RecordValueEditor)
        {
            throw new InvalidOperationException("Cannot add related data in current viewmodel state. Host must be a RecordValueEditor.");
        }

        // A parent not yet stored as active is soft-saved first; the result of that attempt is not
        // checked.
        if (Parent.Record.Original?.IsActive != true)
        {
            Logger.LogDebug("Saving parent to allow adding related table data");
            await RelationshipListEditor.TrySoftSave(this);
        }

        RecordValueEditor parent = Parent as RecordValueEditor;
        EditRecordMessage message = new(RelatedTableType)
        {
            Type = ((IApplicationPlatformProvider)App).Platform == ApplicationPlatform.Desktop ? ScreenRequestType.Page : ScreenRequestType.Sheet,
            Animation = AnimationType.Overlay,
            PrepopulatedRecords = GetPrepopulatedData(),
            SubsectionParent = (parent, parent?.RecordEditor as EditRecordViewModel)
        };
        // The handler records the saved record and refreshes the search and its row.
        message.AfterHidden(OnEditRecordMessageAfterHidden);
        await message.Show().ConfigureAwait(false);
    }

    private async Task OnEditRecordMessageAfterHidden(EditRecordMessage m)
    {
        // A dialog closed without saving leaves nothing to track or refresh.
        if (m.SavedRecord == null)
        {
            return;
        }

        // Tracked so an aborted soft save deletes it.
        _added ??= [];
        _added.Add(m.SavedRecord);

        await InvalidateSearchAndDisplayValue().ConfigureAwait(false);

        var viewModel = SearchViewModel.SearchResultsSource.Items.FirstOrDefault(i => i.RecordId == m.SavedRecord.Id);
        if (viewModel != null && viewModel.RowData != null)
        {
            viewModel.RowData.ResetRow();
            await viewModel.RowData.CreateRowAsync();
        }
    }

    private IList<EditRecordMessage.PrepopulatedRelationshipField> GetPrepopulatedData()
    {
        // Both casts throw if the host or its record editor has another type.
        var host = (RecordValueEditor)Parent;
        var editRecordViewModel = (EditRecordViewModel)host.RecordEditor;
        return LinkTraitDataEditor.GetPrepopulatedData(editRecordViewModel);
    }

    protected internal override bool CommitToTraitData()
    {
        // Nothing is committed while a soft save is in progress.
        if (IsSoftSaving)
        {
            return false;
        }

        // When related records exist the trait data is kept with empty values and no display text,
        // and true reports that it is stored.
        if (SearchViewModel.SearchResults?.Count > 0)
        {
            TraitData.DisplayText = null;
            TraitData.Values = [];
            return true;
        }

        // Delete only if this trait data was saved in a previous save
        if (ExistsInDatabase)
        {
            // Removes trait data stored earlier that no longer has related records.
            Logger.LogInformation("Removing related table data");
            MarkForDelete();
        }

        // False means nothing is stored for this trait.
        return false;
    }
}
