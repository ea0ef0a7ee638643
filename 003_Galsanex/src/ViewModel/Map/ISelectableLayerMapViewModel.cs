using System.Collections.ObjectModel;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// Map whose base layer and offline overlays can be chosen.
/// </summary>
public interface ISelectableLayerMapViewModel : IMapViewModel
{
    MapTileLayerSource BaseMapLayerSource { get; set; }
    IMapLayerSelectorMessage LayerSelectorMessage { get; }
    /// <summary>
    /// Mutable collection, so callers add and remove offline layers in place.
    /// </summary>
    ObservableCollection<OfflineLayerOption> SelectedOfflineLayers { get; }
    /// <summary>
    /// Whether the latitude/longitude grid lines are drawn over the map.
    /// </summary>
    bool ShowGraticule { get; set; }

    Task ShowBasemapDownloadOptions();
}
