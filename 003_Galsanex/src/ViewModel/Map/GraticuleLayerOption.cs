using ComponentModel = System.ComponentModel;
using System.Threading.Tasks;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// Provides a layer option for toggling the visibility of a map graticule (grid lines) overlay.
/// </summary>
/// <remarks>The GraticuleLayerOption class implements a layer option that displays a map graticule, which is a
/// grid of latitude and longitude lines, over a map. It synchronizes its selection state with the map's 'show
/// graticule' setting and updates the selection state automatically when the map property changes. This class is
/// typically used in applications that provide map layer customization, allowing users to enable or disable grid line
/// overlays as needed.</remarks>
public class GraticuleLayerOption : MapLayerOption
{
    public GraticuleLayerOption(ISelectableLayerMapViewModel map, ICascadingSelectionHost host) 
        : base(map, host, "Grid Lines", MapLayerType.Offline)
    {
        // Keeps the option in step when ShowGraticule is changed elsewhere.
        map.PropertyChanged += OnMapPropertyChanged;
        // Initial sync, so the option starts matching the map's current state.
        InvalidateSelected();
    }

    private void OnMapPropertyChanged(object sender, ComponentModel.PropertyChangedEventArgs e)
    {
        if(e.PropertyName.Equals(nameof(ISelectableLayerMapViewModel.ShowGraticule)))
            InvalidateSelected();
    }

    private void InvalidateSelected()
    {
        // If this raises OnIsSelectedChanged, the value written back to ShowGraticule is the one
        // just read.
        IsSelected = Map.ShowGraticule;
    }

    protected override Task OnIsSelectedChanged(bool? previous, bool? value, SelectionChangeSource source,
        CascadingSelectionItem originator)
    {
        // An indeterminate (null) selection hides the grid.
        Map.ShowGraticule = value ?? false;
        return base.OnIsSelectedChanged(previous, value, source, originator);
    }
}
