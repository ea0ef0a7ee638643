/*
 * Toolbar button that toggles the map's multi-select mode. It is visible while mouse editing is on
 * and tracks IsMouseEdit changes through a PropertyChanged subscription that is removed on
 * dispose. The move-point button is shown only while this one is hidden.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

public class MouseSelectButton : MapFeatureButton
{
    public MouseSelectButton(MapFeatureViewModel parent) : base(parent, "Select Tool", AppIcon.SelectTool)
    {
        IsVisible = Map.IsMouseEdit;
        Map.PropertyChanged += OnMapPropertyChanged;
    }

    private void OnMapPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if(e.PropertyName.Equals(nameof(IEditableMapViewModel.IsMouseEdit)))
            Parent.InvalidateButtonVisibility();
    }

    protected override Task OnSelect()
    {
        Map.IsMultiSelectMode = !Map.IsMultiSelectMode;
        // Selection mirrors the map's mode after each toggle rather than keeping a separate flag.
        IsSelected = Map.IsMultiSelectMode;
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            Map.PropertyChanged -= OnMapPropertyChanged;

            // Leaving multi-select on after the button is gone would leave the map in that mode
            // with no button to turn it off, so it is switched off here.
            if(IsSelected)
                Map.IsMultiSelectMode = false;
        }
    }

    public override void Invalidate()
    {
        IsVisible = Map.IsMouseEdit;
        IsSelected = Map.IsMultiSelectMode;

        // ReSharper disable once SuspiciousTypeConversion.Global
        if (Parent.MappingButtons?.FirstOrDefault(x => x is MovePointButton) is MovePointButton moveButton)
        {
            moveButton.IsVisible = !IsVisible;
        }
    }
}
