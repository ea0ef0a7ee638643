using DorneBex.Mvvm;

namespace Galsanex.ViewModel.Map;


/// <summary>
/// Screen message carrying the map and the selector to show.
/// </summary>
public interface IMapLayerSelectorMessage : IScreenChangeMessage
{
    ISelectableLayerMapViewModel Map { get; }
    IMapLayerSelectorViewModel ViewModel { get; }
}
