/*
 * Event argument types: one carries the item to scroll to, the other carries search results and
 * whether the search limit was hit.
 */
using Galsanex.Model;

namespace Galsanex.ViewModel;

public class ScrollToItemEventArgs(object item) : EventArgs
{
    public object Item { get; } = item;
}

public class SearchCompleteEventArgs(IReadOnlyList<RecordViewModel> searchResults, bool searchLimitHit) : AsyncEventArgs
{
    public bool SearchLimitHit { get; } = searchLimitHit;
    public IReadOnlyList<RecordViewModel> SearchResults { get; } = searchResults;
}
