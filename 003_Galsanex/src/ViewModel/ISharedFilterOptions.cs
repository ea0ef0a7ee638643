/*
 * Exposes a filter options view model to be shared.
 */
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel;

public interface ISharedFilterOptions
{
    FilterOptionsViewModel SharedFilterOptions { get; }
}
