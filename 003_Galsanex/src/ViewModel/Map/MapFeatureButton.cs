/*
 * Base for map feature buttons. Derived types supply OnSelect and Invalidate, and selection is
 * allowed only while IsEnabled is true. After each selection the parent re-evaluates button
 * visibility. Map, GeoLocator and record types are all reached through Parent.
 */
using GARRINIX.Devices;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel.Map;

public abstract class MapFeatureButton : MenuItem
{
    protected abstract Task OnSelect();
    
    public abstract void Invalidate();
    private bool _isEnabled = true;

    protected MapFeatureButton(MapFeatureViewModel parent, string text, AppIcon icon) : base(null, text, icon: icon)
    {
        Parent = parent;
        // Log output goes through the map's logger.
        OverrideLogger(Map.Logger);
    }

    public ContextualRecordTypesViewModel ContextualRecordTypes => Map.ContextualRecordTypes;
    public MapFeatureViewModel Parent { get; }
    public IEditableMapViewModel Map => Parent.Map;
    public IGeoLocator GeoLocator => Parent.GeoLocator;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // CanSelect is re-evaluated only when the value actually changes.
            if (SetProperty(ref _isEnabled, value))
                InvalidateCanSelect();
        }
    }

    protected override bool CanSelect()
    {
        return IsEnabled;
    }

    protected override async Task Select()
    {
        // Visibility refreshes after OnSelect completes, so it reflects that action. If OnSelect
        // throws, the refresh is skipped.
        await OnSelect();
        Parent.InvalidateButtonVisibility();
    }
}
