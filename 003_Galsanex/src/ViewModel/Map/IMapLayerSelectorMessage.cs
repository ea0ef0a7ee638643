/*
 * Screen change message that carries the map and the layer selector view model.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel.Map;


public interface IMapLayerSelectorMessage : IScreenChangeMessage
{
    ISelectableLayerMapViewModel Map { get; }
    IMapLayerSelectorViewModel ViewModel { get; }
}
