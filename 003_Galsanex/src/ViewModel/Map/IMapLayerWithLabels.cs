/*
 * Describes a cascading-selectable map layer whose nullable label-visibility flag is set
 * asynchronously and reported through ShowLabelsChanged.
 */
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

public interface IMapLayerWithLabels : IMapLayerOption, ICascadingSelectionItem
{
    Task SetShowLabels(bool? value, SelectionChangeSource source, MapLayerWithLabels originator);
    event EventHandler<SelectionChangedEventArgs> ShowLabelsChanged;
}
