using Galsanex.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel;

/// <summary>
/// The applied-filter chip that shows a search is limited to the area in the map view. The
/// filter itself is put into the query by the map; this item only shows it among the applied
/// filters.
/// </summary>
public class ViewportFilterOption : CascadingSelectionItem
{
    public ViewportFilterOption(TraitFilter traitFilter, ICascadingSelectionHost host)
        : base(host, traitFilter.DisplayName, AppIcon.Map, initialSelectionState: true)
    {
        TraitFilter = traitFilter;
    }

    /// <summary>The viewport filter of the query.</summary>
    public TraitFilter TraitFilter { get; }
}
