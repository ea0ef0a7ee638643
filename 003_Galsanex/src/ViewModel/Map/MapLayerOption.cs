/*
 * Represents one selectable map layer in a cascading selection list, holding the layer's name,
 * type and owning map plus display state such as status icon, colour, alternate action and label
 * and advanced-option flags. The constructor passes the name and a fixed grey colour to the base
 * item, then marks the entry as a non-group with its icon hidden. ShowDragIcon is computed and
 * re-announced after every selection change.
 */
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Services;
using Galsanex.ViewModel.Filtering;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Galsanex.ViewModel.Map;

public partial class MapLayerOption : CascadingSelectionItem, IMapLayerOption
{
    private bool _hasLabels;

    private AppIcon _layerStatusIcon;

    private AppIcon _alternateActionIcon;

    private string _layerStatusIconColor;

    private bool _hasAdvancedOptions;

    [ObservableProperty]
    private UserAccessLevel _requiredAccess;

    public virtual bool? ShowLabels { get; set; } = false;

    public MapLayerOption(ISelectableLayerMapViewModel map, ICascadingSelectionHost host, string layerName, MapLayerType type, bool? initialSelectionState = false, AppIcon? layerStatusIcon = null, bool isSelectable = true)
        : base(host, layerName, default(AppIcon), "#5f5f5f", initialSelectionState)
    {
        Map = map;
        LayerName = layerName;
        Type = type;
        // A null layerStatusIcon becomes default(AppIcon), the same value the base receives for
        // its own icon.
        LayerStatusIcon = layerStatusIcon ?? default;
        IsSelectable = isSelectable;
        IsGroup = false;
        ShowIcon = false;
        HasAdvancedOptions = false;
    }

    protected internal override async Task SetIsSelected(bool? value, SelectionChangeSource source, CascadingSelectionItem originator)
    {
        await base.SetIsSelected(value, source, originator);

        // ShowDragIcon has no setter to raise a change itself, so it is announced only after the
        // base has finished updating IsSelected.
        OnPropertyChanged(nameof(ShowDragIcon));
    }

    public string LayerName { get; }

    public ISelectableLayerMapViewModel Map { get; }

    public MapLayerType Type { get; }

    public AppIcon LayerStatusIcon
    {
        get
        {
            return _layerStatusIcon;
        }
        set
        {
            SetProperty(ref _layerStatusIcon, value);
        }
    }

    public string LayerStatusIconColor
    {
        get
        {
            return _layerStatusIconColor;
        }
        set
        {
            SetProperty(ref _layerStatusIconColor, value);
        }
    }

    public AppIcon AlternateActionIcon
    {
        get
        {
            return _alternateActionIcon;
        }
        set
        {
            SetProperty(ref _alternateActionIcon, value);
        }
    }

    public ICommand AlternateActionCommand { get; set; }

    public bool HasAlternateAction
    {
        // AlternateActionCommand is an auto-property with no change notification, so bindings see
        // a new value here only when they next read it.
        get { return AlternateActionCommand != null; }
    }

    public bool HasAdvancedOptions
    {
        get
        {
            return _hasAdvancedOptions;
        }
        set
        {
            SetProperty(ref _hasAdvancedOptions, value);
        }
    }

    public bool HasLabels
    {
        get
        {
            return _hasLabels;
        }
        set
        {
            SetProperty(ref _hasLabels, value);
        }
    }

    public bool ShowDragIcon
    {
        // A null IsSelected counts as unselected, so the drag icon shows only for a fully selected
        // OfflineLayerOption.
        get { return IsSelected == true && this is OfflineLayerOption; }
    }
}
