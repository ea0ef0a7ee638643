/*
 * Extension methods that turn selectability off or on for each viewport filter among a search view
 * model's applied filters, leaving every other applied filter as it is.
 */
using System.Linq;

namespace Galsanex.ViewModel
{
    public static class SearchViewModelExtensions
    {
        public static void HideViewportFilters(this SearchViewModel searchViewModel)
        {
            // OfType passes on only ViewportFilterOption instances, so null entries and other
            // filter kinds are skipped.
            searchViewModel.FilterOptions.AppliedFilters
                .OfType<ViewportFilterOption>()
                .ForEach(f => f.IsSelectable = false);
        }

        public static void ShowViewportFilters(this SearchViewModel searchViewModel)
        {
            searchViewModel.FilterOptions.AppliedFilters
                .OfType<ViewportFilterOption>()
                .ForEach(f => f.IsSelectable = true);
        }
    }
}
