/*
 * Exposes a read-only list of sort options.
 */
using System.Collections.Generic;

namespace Galsanex.ViewModel;

public interface ISortOptionHost
{
    IReadOnlyList<SortOptionItem> SortOptions { get; }
}
