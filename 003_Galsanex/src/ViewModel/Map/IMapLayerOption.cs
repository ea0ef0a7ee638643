/*
 * A cascading selection item for a map layer, with its map, layer type, a nullable label toggle
 * and a HasLabels flag.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

public interface IMapLayerOption : ICascadingSelectionItem
{
    public ISelectableLayerMapViewModel Map { get; }
    MapLayerType Type { get; }
    bool? ShowLabels { get; set; }
    bool HasLabels { get; }
}
