/*
 * Exposes search results both as a read-only observable collection and as a DynamicData observable
 * list, and removes the given results.
 */
using System.Collections.ObjectModel;
using DynamicData;
using Galsanex.Model;

namespace Galsanex.ViewModel;

public interface IMultiSelectableSearchResults
{
    ReadOnlyObservableCollection<RecordViewModel> SearchResults { get; }

    bool HasSelectedItems { get; }

    IObservableList<RecordViewModel> SearchResultsCache { get; }

    void RemoveSearchResults(params RecordViewModel[] results);
}
