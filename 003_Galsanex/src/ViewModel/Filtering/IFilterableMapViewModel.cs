using Galsanex.ViewModel.Map;

namespace Galsanex.ViewModel.Filtering;

/// <summary>
/// Map whose record layers can be searched and filtered from the layer selector.
/// </summary>
public interface IFilterableMapViewModel : ISearchableMapViewModel, ISelectableLayerMapViewModel
{
}
