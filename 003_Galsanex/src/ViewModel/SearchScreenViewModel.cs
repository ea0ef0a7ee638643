/*
 * Runs a search screen by wrapping a SearchViewModel that has selectable results and no search box
 * of its own, and pushes this screen's text edits into it. Every query it issues is rewritten
 * first to exclude subsections. Choosing a result that has a record ID opens that record through a
 * WorkspaceHostMessage. Each time the screen appears it reruns the search, and it loads filter
 * options only when none exist yet.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

public class SearchScreenViewModel : ScreenViewModel<SearchScreenMessage>, ISearchViewModelParent
{
    public SearchScreenViewModel(IApplication app, IProjectStorage storage, ILogger logger)
        : base(logger)
    {
        App = app;
        Storage = storage;

        Search = new SearchViewModel(
            this,
            app,
            storage,
            logger: logger)
        {
            CanResultsBeSelected = true,
            CanShowSearchBox = false,
            FetchTotalResultCountIfLimitHit = true
        };

        // This subscription routes every search the child starts through OnPreviewSearch.
        Search.PreviewSearch += OnPreviewSearch;
        Search.ShowFilterOptionsCommand = new RelayCommand(ToggleFilterOptions);

        // This is set after Search is created, because the setter changes Search.
        ShowFilterOptions = true;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            Search.Dispose();
        }
    }

    public IApplication App { get; }

    public new IDataStorage Storage { get; }

    public SearchViewModel Search { get; }

    private bool _showFilterOptions;

    public bool ShowFilterOptions
    {
        get => _showFilterOptions;
        set
        {
            // SetProperty returns false for an unchanged value, so Search is adjusted only on a
            // real toggle.
            if (SetProperty(ref _showFilterOptions, value))
            {
                if (value)
                {
                    Search.ShowJumpToItems = false;
                }
                else
                {
                    Search.SetShowJumpToOverride(null);
                }
            }
        }
    }

    private ICommand? _clearSearchTextCommand;
    public ICommand ClearSearchTextCommand => _clearSearchTextCommand ??=
        new RelayCommand(ClearSearchText);

    public string? SearchText
    {
        get => Search.SearchBoxText;
        set
        {
            // The comparison stops a binding that writes back the same text from starting another
            // search.
            if (Search.SearchBoxText != value)
            {
                Search.SearchBoxText = value;
                OnPropertyChanged(nameof(SearchText));

                // The setter does not wait for the search, and any failure is sent to Logger.
                Task.Run(() => Search.InvalidateSearch(true))
                    .SafeFireAndForget(Logger);
            }
        }
    }

    public async Task<bool> OnSearchResultSelected(RecordViewModel result)
    {
        // A null result returns false; a result with no record ID is only logged but still returns
        // true.
        if (result is null)
        {
            return false;
        }

        if (result.RecordId is null)
        {
            Logger.LogWarning("Search result did not have a record ID");
        }
        else
        {
            Logger.LogDebug($"Selected search result: {result.RecordName}");

            var message = new WorkspaceHostMessage(result.Record);
            await message.Show().ConfigureAwait(false);
        }

        return true;
    }

    void ToggleFilterOptions() => ShowFilterOptions = !ShowFilterOptions;

    void OnPreviewSearch(object? sender, PreviewSearchArgs e)
    {
        // The with expression keeps every other query field and changes only ExcludeSubsections.
        e.Query = e.Query with { ExcludeSubsections = true };
    }

    public override async Task OnAppeared(SearchScreenMessage message)
    {
        await Task.Run(async () =>
        {
            await Search.InvalidateSearch(true).ConfigureAwait(false);
            // Filter options load once, when the list is null or empty, and later appearances
            // reuse them.
            if (Search.FilterOptions.SelectableFilters is null || Search.FilterOptions.SelectableFilters.Count == 0)
            {
                await Search.FilterOptions.LoadFilterOptions().ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Clearing goes through the SearchText setter, so it also starts a new search unless the text
    /// was already null.
    /// </summary>
    void ClearSearchText() => SearchText = null;
}
