/*
 * Search screen view model over multi-selectable results. It holds the search box text and
 * visibility, commands for filters, sorting, columns and reports, the last query, a record filter,
 * a limit-hit flag and the record count text.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel;

public interface ISearchViewModel : IMultiSelectableSearchResults, INotifyPropertyChanged
{
    Record RecordFilter { get; }

    bool IsSearchBoxVisible { get; }

    bool IsSearchAlwaysVisible { get; }

    string SearchBoxText { get; set; }

    ICommand ToggleSearchBoxCommand { get; }

    ICommand GenerateReportCommand { get; }

    ICommand ShowFilterOptionsCommand { get; }

    FilterOptionsViewModel FilterOptions { get; }

    bool CanShowSearchBox { get; }

    bool ShowColumnSelector { get; }

    ICommand ShowSortOptionsCommand { get; }

    ICommand ShowColumnSelectorCommand { get; }

    bool CanSort { get; }

    bool HasSelectedColumns { get; }

    bool SearchLimitHit { get; }

    RecordQuery LastSearch { get; }

    bool ShowFilterButton { get; }

    string RecordCountText { get; }

    /// <summary>
    /// force defaults to false, and the call yields an awaitable bool.
    /// </summary>
    Task<bool> InvalidateSearch(bool force = false);

    event EventHandler<PreviewSearchCompletedEventArgs> PreviewSearchComplete;
}
