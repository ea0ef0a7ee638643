/*
 * Keeps the list of trait columns a user can add to a search view in step with the host's
 * record-type filter, and turns the picked columns into headers and row data on the host's
 * results. Events from the host drive it. A change of applied filters rebuilds AvailableColumns
 * through InvalidateColumns, while a new result set or a column selection change rebuilds
 * Host.SelectedColumns and each result's RowData. Column view models report selection back through
 * OnColumnPropertyChanged, which SelectAll mutes while it sets many flags at once. LoadColumns and
 * LoadSelectedColumns restore a saved selection from pairs of header type and path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

public class ColumnSelectorViewModel : ScreenViewModel<ColumnSelectorMessage>
{
    public ColumnSelectorViewModel(IDataStorage storage, ILogger logger) : base(logger)
    {
        Storage = storage;
    }

    public IDataStorage Storage { get; }

    private IList<TraitColumnViewModel> _availableColumns;
    private AsyncRelayCommand _hideCommand;
    private SearchViewModel _host;
    /// <summary>
    /// Record types of the last filter that rebuilt the columns, kept so a rebuild can be skipped
    /// when the filter set has not changed.
    /// </summary>
    private RecordType[] _previouslySelected;
    /// <summary>
    /// True only while SelectAll sets IsSelected on every column, so each single change does not
    /// start its own row rebuild.
    /// </summary>
    private bool _selectionInProgress;

    public SearchViewModel Host
    {
        get => _host;
        set
        {
            // Handlers are detached from the old host first, so a replaced host no longer drives
            // this view model.
            if (_host is not null)
            {
                _host.FilterOptions.PropertyChanged -= OnFilterPropertyChanged;
                _host.PropertyChanged -= OnSearchPropertyChanged;
            }

            _host = value;
            value.FilterOptions.PropertyChanged += OnFilterPropertyChanged;
            value.PropertyChanged += OnSearchPropertyChanged;
        }
    }

    /// <summary>
    /// Created on first use and reused after that.
    /// </summary>
    public AsyncRelayCommand HideCommand => _hideCommand ?? (_hideCommand = new AsyncRelayCommand(Hide));

    public IList<TraitColumnViewModel> AvailableColumns
    {
        get => _availableColumns;
        set => SetProperty(ref _availableColumns, value);
    }

    public override async Task OnAppeared(ColumnSelectorMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        // Only the first host is kept; later messages leave an already set Host as it is.
        Host ??= message.Host;

        // Columns are built on first appearance only; after that, filter changes rebuild them.
        if (AvailableColumns is null)
        {
            await InvalidateColumns().ConfigureAwait(false);
        }
    }

    private void OnSearchPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.Equals(nameof(SearchViewModel.SearchResults)))
        {
            // The rebuild is started without being awaited, and Logger is passed to
            // SafeFireAndForget.
            InvalidateRowColumnData().SafeFireAndForget(Logger);
        }
    }

    private async void OnFilterPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Filter changes raised while the quick filters are loading a filter are ignored.
        if (Host.QuickFiltersViewModel.LoadingFilter)
        {
            return;
        }

        if (e.PropertyName.Equals(nameof(Filtering.FilterOptionsViewModel.AppliedFilters)))
        {
            var recordTypeFilters = GetRecordTypeFilters();

            // When no record types are left after dropping the no-type option, the columns, the
            // remembered set and the host's selected columns are all cleared.
            if (recordTypeFilters is null || recordTypeFilters.Length == 0)
            {
                AvailableColumns = null;
                _previouslySelected = null;
                Host.SelectedColumns = null;
            }
            else
            {
                // The sets count as unchanged when they have the same length and every new type is
                // in the old set, so order does not matter: [A, B] after [B, A] returns here,
                // while [A] after [A, B] rebuilds.
                if (_previouslySelected is not null &&
                    recordTypeFilters.Length == _previouslySelected.Length &&
                    recordTypeFilters.All(f => _previouslySelected.Contains(f)))
                {
                    return;
                }

                _previouslySelected = recordTypeFilters;

                await InvalidateColumns();
            }
        }
    }

    /// <summary>
    /// The record types of the host's filter. The "no record types" filter (every type hidden) is
    /// no type of the project and has no storage: it stands for none, so it gives no columns.
    /// </summary>
    private RecordType[] GetRecordTypeFilters() =>
        Host.FilterOptions.GetRecordTypeFilters()?.Where(f => f.Id != Filtering.AllRecordTypesFilterOption.NoRecordTypeId).ToArray();

    internal async Task InvalidateColumns()
    {
        var hidden = new List<RecordTypeTrait>();
        var recordTypeFilters = GetRecordTypeFilters();
        if (recordTypeFilters is not null && recordTypeFilters.Length > 0)
        {
            // Grab the hidden traits so that we can filter them from given column
            hidden.AddRange(await RecordTypeTrait.GetHiddenTraits(recordTypeFilters));
        }

        var columns = new List<TraitColumnViewModel>();

        if (recordTypeFilters is not null && recordTypeFilters.Length > 0)
        {
            // Traits shared by all the filtered record types, minus the hidden ones. Each column
            // is created and loaded one after another, and AvailableColumns is replaced once at
            // the end. With no record types the result is an empty list rather than null.
            var commonTraits = await RecordTypeTrait.GetMatchingTraitsAsync(recordTypeFilters, Storage);

            foreach (var t in commonTraits.Where(trait => !hidden.Contains(trait)))
            {
                var column = await CreateTraitColumnViewModel(t);
                columns.Add(column);
            }
        }

        AvailableColumns = columns;
    }

    private async Task<TraitColumnViewModel> CreateTraitColumnViewModel(RecordTypeTrait t)
    {
        var vm = new TraitColumnViewModel(t, Storage, Logger);
        // The handler is attached before Load, so any selection change raised while loading
        // already reaches OnColumnPropertyChanged.
        vm.PropertyChanged += OnColumnPropertyChanged;
        await vm.Load();
        return vm;
    }

    private void OnColumnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (Host.QuickFiltersViewModel.LoadingFilter)
        {
            return;
        }

        // Only selection changes rebuild the row data; other column property changes are ignored.
        if (e.PropertyName.Equals(nameof(TraitColumnViewModel.IsSelected)) ||
            e.PropertyName.Equals(nameof(TraitColumnViewModel.HasSelectedChildren)))
        {
            if (_selectionInProgress)
            {
                return;
            }

            InvalidateRowColumnData().SafeFireAndForget(Logger);
        }
    }

    /// <summary>
    /// Builds the latest row/column data for the supplied search result.
    /// </summary>
    /// <param name="searchResult">The search result to update.</param>
    public async Task InvalidateRowColumnData(Model.RecordViewModel searchResult)
    {
        // Unlike the overload for all results, this one never sets Host.SelectedColumns when
        // columns exist. It builds the row in full and loads every cell's view model.
        if (AvailableColumns is null)
        {
            Host.SelectedColumns = null;
            return;
        }

        if (!Host.CanShowColumnSelector)
        {
            return;
        }

        // GetSelectedColumns awaits nothing, so .Result gets the finished list without waiting. A
        // column counted only for HasSelectedChildren adds no headers there, because every branch
        // of that method needs IsSelected.
        var columns = AvailableColumns
            .Where(c => c.IsSelected || c.HasSelectedChildren)
            .SelectMany(c => GetSelectedColumns(c, Storage).Result)
            .ToArray();

        // The old row is dropped first, and it stays null when no column is selected.
        searchResult.RowData = null;
        var rowData = columns.Length > 0 ? new RecordRowData(searchResult, columns) : null;
        if (rowData is not null)
        {
            await rowData.CreateRowAsync(false);

            if (rowData.Cells is not null)
            {
                foreach (var cell in rowData.Cells)
                {
                    await cell.LoadViewModelAsync();
                }
            }

            searchResult.RowData = rowData;
        }
    }

    /// <summary>
    /// Builds the latest row/column data for the current search results.
    /// </summary>
    private async Task InvalidateRowColumnData()
    {
        if (AvailableColumns is null)
        {
            Host.SelectedColumns = null;
            return;
        }

        if (!Host.CanShowColumnSelector)
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();

        var columns = AvailableColumns
            .Where(c => c.IsSelected || c.HasSelectedChildren)
            .SelectMany(c => GetSelectedColumns(c, Storage).Result)
            .ToArray();

        // This is set before the empty check, so clearing every selection gives the host an empty
        // array.
        Host.SelectedColumns = columns;

        int count = 0;
        if (columns.Length == 0)
        {
            return;
        }

        try
        {
            if (Host.SearchResults is null)
            {
                return;
            }

            // The loop awaits inside, and if the results collection is changed in the meantime its
            // enumerator throws InvalidOperationException, which the catch below logs.
            foreach (var result in Host.SearchResults)
            {
                ++count;

                result.RowData = null;
                var rowData = columns.Length > 0 ? new RecordRowData(result, columns) : null;
                if (rowData is not null)
                {
                    // count is raised before this test, so results 1 to 29 have their row created
                    // now, while the 30th and later get RowData without CreateRowAsync. Cells are
                    // not loaded here, unlike in the single-result overload.
                    if (count < 30)
                    {
                        await rowData.CreateRowAsync(false);
                    }

                    result.RowData = rowData;
                }
            }

            Logger.LogDebug($"Loaded row data for {Host.SearchResults.Count} rows in {stopwatch.ElapsedMilliseconds} ms");
        }
        catch (InvalidOperationException ex)
        {
            Logger.LogWarning(ex, "Search results changed while columns row data was being invalidated");
        }
    }

    internal static async Task<IEnumerable<RecordDataColumnHeader>> GetSelectedColumns(TraitColumnViewModel c, IDataStorage storage)
    {
        var columns = new List<RecordDataColumnHeader>();
        // An unselected column returns an empty list.
        if (c.IsSelected)
        {
            var trait = c.RecordTypeTrait;
            var icon = c.Icon;

            if (c.Children?.OfType<ExplodedTraitOption>().Any() == true)
            {
                // For exploded traits we need to add a column for each instance
                // One header is added per exploded option, in child order; the exploded index ends
                // up in the header path that LoadSelectedColumns parses back.
                foreach (ExplodedTraitOption option in c.Children.OfType<ExplodedTraitOption>())
                {
                    var header = new RecordDataColumnHeader(
                        Model.RecordColumnHeaderType.ExplodedTrait,
                        trait.Trait,
                        option.Name,
                        icon,
                        null,
                        option.ExplodedIndex);
                    columns.Add(header);
                }
            }
            else if (c is AddressColumnViewModel)
            {
                // The address column stands for its street, city, state and zip traits.
                foreach (var part in c.Children)
                {
                    // Each child supplies its own trait, name and icon as a plain trait header.
                    columns.Add(new RecordDataColumnHeader(Model.RecordColumnHeaderType.Trait, part.RecordTypeTrait.Trait, part.Name, part.Icon));
                }
            }
            else
            {
                // Any other selected column gives exactly one trait header with no name.
                var header = new RecordDataColumnHeader(
                    Model.RecordColumnHeaderType.Trait,
                    trait.Trait,
                    null,
                    icon);
                columns.Add(header);
            }
        }

        return columns;
    }

    private Task Hide()
    {
        // Hiding is handed to the message that showed this screen.
        return Message.Hide();
    }

    public async Task LoadColumns((Model.RecordColumnHeaderType Type, string Path)[] columns)
    {
        // Columns are rebuilt from the current filter first, so the saved selection is matched
        // against fresh view models.
        await InvalidateColumns();

        var availableColumns = AvailableColumns;
        var logger = Logger;
        
        await LoadSelectedColumns(columns, availableColumns, logger);
    }

    public async Task SelectAll(params RecordType[] excluded)
    {
        await InvalidateColumns();

        var availableColumns = AvailableColumns;

        _selectionInProgress = true;

        excluded ??= [];

        foreach (var c in availableColumns)
        {
            // Columns with no record type are always selected; the others are selected unless
            // their type is excluded. With no excluded types, every column ends up selected.
            c.IsSelected = c.RecordType is null || !excluded.Contains(c.RecordType);
        }

        _selectionInProgress = false;

        // The per-column rebuilds were suppressed above, so the host's columns and row data are
        // rebuilt once here.
        await InvalidateRowColumnData();
    }

    public static async Task LoadSelectedColumns((Model.RecordColumnHeaderType Type, string Path)[] columns, IList<TraitColumnViewModel> availableColumns, ILogger logger)
    {
        // With no columns to select from, even the clearing step below is skipped.
        if (availableColumns is null || availableColumns.Count == 0)
        {
            return;
        }

        // Clear
        foreach (var c in availableColumns)
        {
            // Every column is unselected before the saved list is applied, so a null list leaves
            // none selected.
            c.IsSelected = false;
        }

        if (columns is null)
        {
            return;
        }

        foreach (var column in columns)
        {
            // A path equal to a top-level trait id selects that column whatever the header type
            // is.
            var match = availableColumns.FirstOrDefault(c => c.RecordTypeTrait.TraitId == column.Path);
            if (match is not null)
            {
                match.IsSelected = true;
                continue;
            }

            if (column.Type == Model.RecordColumnHeaderType.RelatedTrait)
            {
                // For a path holding trait ids [X, Y], column X has its children loaded and child
                // Y is selected with its children collapsed. A path with a single id that matched
                // no column falls through to the warning.
                string[] traitPath = RecordColumnPath.GetTraitIdsFromPathString(column.Path);
                var first = availableColumns.FirstOrDefault(c => c.RecordTypeTrait.TraitId == traitPath[0]);
                if (first is not null && traitPath.Length > 1)
                {
                    await first.InvalidateChildren();
                    var second = first.Children.FirstOrDefault(c => c.RecordTypeTrait.TraitId == traitPath[1]);

                    if (second is null)
                    {
                        logger.LogWarning("Failed to find the next related trait with ID: " + traitPath[1]);
                    }
                    else
                    {
                        // Paths longer than two ids are logged, and nothing is selected for them.
                        if (traitPath.Length > 2)
                        {
                            logger.LogError("Re-loadining columns that have nesting more than 2 dimensions is not supported");
                        }
                        else
                        {
                            second.IsSelected = true;
                            second.ShowChildren = false;
                        }
                    }
                }
                else
                {
                    logger.LogWarning("Failed to find the related trait with path: " + column.Path);
                }
            }
            else if (column.Type == Model.RecordColumnHeaderType.ExplodedTrait)
            {
                // A path that cannot be parsed is skipped with a warning.
                if (!ExplodedTraitColumnPath.TryParse(column.Path, out var id, out var index))
                {
                    logger.LogWarning($"Failed to parse exploded trait column '{column.Path}'");
                    continue;
                }

                var explodedTrait = availableColumns.FirstOrDefault(c => c.RecordTypeTrait.TraitId == id);
                if (explodedTrait is null)
                {
                    logger.LogWarning("Failed to find the trait for exploded column: " + column.Path);
                    continue;
                }

                // The children must be loaded before the option with the saved index can be found.
                await explodedTrait.InvalidateChildren();

                var option = explodedTrait.Children?.OfType<ExplodedTraitOption>().FirstOrDefault(c => c.ExplodedIndex == index);
                if (option is null)
                {
                    logger.LogWarning($"Failed to find exploded trait index {index} for column: {column.Path}");
                    continue;
                }

                option.IsSelected = true;
            }
            else
            {
                // Other header types whose path matched no column are logged and not restored.
                logger.LogWarning("Failed to select column '" + column.Path + "'");
            }
        }
    }
}
