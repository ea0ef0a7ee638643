using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using DorneBex.Core.Units;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using Galsanex.Storage.Model.MetaData;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Gis.Units;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Map;

/// <summary>
///     View Model for a geometry value that is drawn to the screen
/// </summary>
public class ScreenGeometryViewModel : ViewModelBase, IGeometry
{
    private Lazy<InfoItem> _bearingItem;
    private Lazy<InfoItem> _distanceItem;
    private Lazy<ObservableCollection<InfoItem>> _infoItems;
    private readonly Lazy<ObservableCollection<MenuItem>> _actions;
    private Stopwatch? _timer;
    private AsyncRelayCommand? _clickCommand;
    private IGeometry? _geometry;
    private AppIcon _icon;
    private bool _isLabelSelected;
    private bool _isSelected;
    private string? _label;
    private ScreenGeometryViewModel? _labelGeometry;
    private LabelOffsetData? _labelOffset;
    private StrokeStyle _lineStyle;
    private IMapLayerOption? _mapLayer;
    private Action<ScreenGeometryViewModel>? _removeAction;
    private DateTime? _timeStamp;
    private GeographicBoundingBox? _boundingBox;
    private string? _color = "#2F4F4F";
    private bool _isLabelVisible = true;
    private bool _isVisible = true;
    private double _scale = 1;
    private bool _showIcon = true;

    /// <summary>
    /// Creates a new instance of <see cref="ScreenGeometryViewModel"/>
    /// </summary>
    /// <param name="mapViewModel"><see cref="IMapViewModel"/></param>
    /// <param name="geometry"><see cref="IGeometry"/></param>
    public ScreenGeometryViewModel(IMapViewModel mapViewModel, IGeometry geometry) : this(mapViewModel.GeoLocator, mapViewModel.Settings,  geometry, mapViewModel.Logger)
    {
        
    }
    
    /// <summary>
    /// Creates a new instance of <see cref="ScreenGeometryViewModel"/>
    /// </summary>
    /// <param name="geoLocator"><see cref="IGeoLocator"/></param>
    /// <param name="settings"><see cref="IAppSettings"/></param>
    /// <param name="geometry"><see cref="IGeometry"/></param>
    /// <param name="logger"></param>
    public ScreenGeometryViewModel(IGeoLocator geoLocator, IAppSettings settings,IGeometry geometry, ILogger logger) : base(logger)
    {
        Settings = settings;
        GeoLocator = geoLocator;
        _actions = new Lazy<ObservableCollection<MenuItem>>(() =>
        {
            var actions = new ObservableCollection<MenuItem>();
            ConfigureActions(actions);
            return actions;
        });
        // The distance and bearing items are kept in their own fields so that Invalidate can
        // toggle their visibility without searching InfoItems.
        _distanceItem = new Lazy<InfoItem>(() => new InfoItem(nameof(DistanceAway), () => DistanceAway, this) { FontSize = 34 });
        _bearingItem = new Lazy<InfoItem>(() => new InfoItem(nameof(DisplayBearing), () => DisplayBearing, this) { FontSize = 30 });
        _infoItems = new Lazy<ObservableCollection<InfoItem>>(() =>
        {
            var infoItems = new ObservableCollection<InfoItem>
            {
                new(nameof(Name), () => Name, this) { FontSize = 18, IsBold = true, Color = Color },
                new(nameof(TimeAgo), () => TimeAgo, this) { FontSize = 16, Color = "#483D8B" },
                _distanceItem.Value,
                _bearingItem.Value
            };
            // Only point geometries get the position, altitude and accuracy rows, because lines
            // and polygons have no single stored position.
            if (GeometryType == GeometryType.Point2D || GeometryType == GeometryType.Point3D)
            {
                AddPointGeometryMenuItems(infoItems);
            }

            // This runs inside the factory, so the distance and bearing items already exist when
            // visibility is applied. Without it they would keep their default visibility until the
            // next Invalidate.
            Invalidate();
            return infoItems;
        });
        // The geometry must be assigned before Invalidate, and before anything reads GeometryType,
        // which dereferences Geometry without a null check.
        Geometry = geometry;
        if (CurrentLocation != null)
        {
            Invalidate();
        }

        // Points draw their own label, so only lines and polygons may spawn a separate label view
        // model.
        SupportsIndependentLabelGeometry = geometry != null && geometry.GeometryType != GeometryType.Point2D && geometry.GeometryType != GeometryType.Point3D;
    }

    /// <summary>
    ///     Gets the geo locator used for the position on the map
    /// </summary>
    public IGeoLocator GeoLocator { get; private set; }

    /// <summary>
    ///     Gets the last received gps location.
    /// </summary>
    public GnssPosition? CurrentLocation => GeoLocator?.LastReceivedPosition;

    /// <summary>
    ///     Gets or sets the map layer this entity is associated with or null if there is not one.
    /// </summary>
    public IMapLayerOption? MapLayer
    {
        get => _mapLayer;
        set
        {
            if (SetProperty(ref _mapLayer, value))
            {
                if (_labelGeometry != null)
                {
                    _labelGeometry.MapLayer = value;
                }
            }
        }
    }

    /// <summary>
    ///     Override this method to support actions for the menu
    /// </summary>
    /// <param name="actions"></param>
    protected virtual void ConfigureActions(ObservableCollection<MenuItem> actions)
    {
        // No remove callback means no menu item; AddRemoveAction adds it later if the actions
        // already exist.
        if (_removeAction == null) return;
        var removeItem = new MenuItem(Remove, StringResources.Map_RemoveAction, AppIcon.Trash);
        actions.Add(removeItem);
    }

    /// <summary>
    ///     Gets or sets the icon
    /// </summary>
    public AppIcon Icon
    {
        get => _icon;
        set
        {
            // The old IsShapeIcon value is captured before the set so its change notification is
            // raised only when the derived value actually flips.
            var wasShape = IsShapeIcon;
            if (SetProperty(ref _icon, value))
            {
                if (wasShape != IsShapeIcon)
                {
                    OnPropertyChanged(nameof(IsShapeIcon));
                }

                OnPropertyChanged(nameof(ShapeIconType));
            }
        }
    }

    /// <summary>
    ///     Gets or sets whether the geometry is visible
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (SetProperty(ref _isVisible, value))
            {
                if (_labelGeometry != null)
                {
                    // The label child is visible only while both the parent and the label are
                    // visible.
                    _labelGeometry.IsVisible = value && IsLabelVisible;
                }
                OnPropertyChanged(nameof(ShowLabel));
            }
        }
    }

    /// <summary>
    ///     Gets or sets the line style for the shape's polygon.
    /// </summary>        
    public virtual StrokeStyle LineStyle
    {
        get => _lineStyle;
        set => SetProperty(ref _lineStyle, value);
    }

    /// <summary>
    ///     Gets the position on the shape.  If this is a line or polygon then it is the closest
    ///     position on the geometry to the current device location.
    /// </summary>
    public string? Position
    {
        get
        {
            // Point geometries will use the stored position
            // Polylines and Polygons will calculated the position at runtime based on the closest
            // position in the shape relative to the current location.
            switch (GeometryType)
            {
                case GeometryType.Point2D:
                case GeometryType.Point3D:
                    return ToPositionString(Geometry);
                default:
                    var closest = GetClosestPoint();
                    return ToPositionString(closest);
            }
        }
    }

    /// <summary>
    ///     Gets or sets the custom label
    /// </summary>
    public string? Label
    {
        get => _label;
        set
        {
            if (SetProperty(ref _label, value))
            {
                if (_labelGeometry != null)
                {
                    _labelGeometry.Label = value;
                }

                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(IsLabelVisible));
            }
        }
    }

    /// <summary>
    ///     Gets or sets the fill color of the polygon and the color of the icon
    /// </summary>
    public string Color
    {
        get => _color ?? "#000000";
        set
        {
            if (SetProperty(ref _color, value))
            {
                // The info items are created lazily, so a color set before first use is picked up
                // when the items are built. Only an existing Name row needs updating here.
                if (_infoItems.IsValueCreated)
                {
                    var item = _infoItems.Value.FirstOrDefault(i => i.PropertyName == nameof(Name));
                    if (item != null)
                    {
                        item.Color = value;
                    }
                }
            }
        }
    }

    /// <summary>
    ///     Gets the name for the point.  The label if the label property is set,
    ///     else a default name based on the geometry type.
    /// </summary>
    public string Name
    {
        get
        {
            if (Label != null) return Label;
            switch (GeometryType)
            {
                case GeometryType.Point2D:
                case GeometryType.Point3D:
                    return $"{StringResources.Map_GeometryTypePoint} {TimeStamp:g}";
                case GeometryType.Line2D:
                case GeometryType.Line3D:
                    return $"{StringResources.Map_GeometryTypeLine} {TimeStamp:g}";
                case GeometryType.Polygon2D:
                case GeometryType.Polygon3D:
                    return $"{StringResources.Map_GeometryTypePolygon} {TimeStamp:g}";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    ///     Gets the last time the device location had an influence on the geometry.
    /// </summary>
    public string? TimeAgo
    {
        get
        {
            var ts = TimeStamp ?? ReceiveTimeStamp;
            if (ts == null) return null;
            var now = DateTime.UtcNow;
            // ReceiveTimeStamp takes priority over TimeStamp here, although the null test above
            // checks them in the opposite order. Both orders agree on whether either value exists,
            // so the null-forgiving access is only reached when TimeStamp is set.
            var timestamp = ReceiveTimeStamp ?? TimeStamp!.Value;
            var timeag = now - timestamp;
            // The cut-offs are checked from longest to shortest, so each branch covers only the
            // range below the previous one: over a day gives date and time, 10 minutes to a day
            // gives time only, 1.5 to 10 minutes gives rounded minutes, 1 to 1.5 gives "one
            // minute", and 2 to 60 seconds gives seconds. For example, 95 seconds is 1.58 minutes
            // and shows as "2" minutes.
            if (timeag.TotalDays > 1)
            {
                return timestamp.ToLocalTime().ToString("g");
            }

            if (timeag.TotalMinutes > 10)
            {
                return timestamp.ToLocalTime().ToString("T");
            }
            if (timeag.TotalMinutes > 1.5)
            {
                return string.Format(StringResources.Map_MinutesAgoFormat, timeag.TotalMinutes.ToString("N0"));
            }
            if (timeag.TotalMinutes > 1)
            {
                return StringResources.Map_OneMinuteAgo;
            }
            if (timeag.TotalSeconds > 2)
            {
                return string.Format(StringResources.Map_SecondsAgoFormat, timeag.TotalSeconds.ToString("N0"));
            }

            // Only the "just now" case starts the refresh loop, so the text keeps moving while it
            // is recent. Getting this property therefore has a side effect.
            StartTimeAgoChangedNotifier();
            return StringResources.Map_JustNow;
        }
    }

    /// <summary>
    ///     Gets the distance between the elevation of the current device location
    ///     and the closest point.  The difference between the current device location and the location
    ///     of this geometry viewmodel.
    /// </summary>
    public string? ElevationChange
    {
        get
        {
            var position = CurrentLocation;
            if (position == null) return null;
            var closest = GetClosestPoint(position);
            // Only 3D points carry elevation; a 2D closest point becomes null here and yields an
            // empty string.
            var aboveBelow = GetElevationChange(closest as Point3D, position);
            return aboveBelow ?? "";
        }
    }

    /// <summary>
    ///     Gets the distance between the current device location and the closest point on the geometry.
    /// </summary>
    public string? DistanceAway
    {
        get
        {
            var distance = GetDistanceAway();
            return distance?.ToString(Units);
        }
    }

    /// <summary>
    ///     Gets the bearing from the current location to the closest point on the geometry.
    /// </summary>
    public string? DisplayBearing
    {
        get
        {
            var value = GetBearingValue();
            if (value.HasValue)
            {
                return $"{value:N0}{Unit.Degrees.ShortDisplay} {GetBearingName(value)}";
            }

            return null;
        }
    }

    /// <summary>
    ///     Gets just the bearing amount formatted for display.
    /// </summary>
    public string? Bearing
    {
        get
        {
            var value = GetBearingValue();
            if (value.HasValue)
            {
                return $"{value:N0}{Unit.Degrees.ShortDisplay}";
            }

            return null;
        }
    }

    /// <summary>
    ///     Gets the raw bearing value.
    /// </summary>
    public double? BearingValue => GetBearingValue();

    /// <summary>
    /// Gets the info item showing the estimated horizontal error of the position
    /// </summary>
    public InfoItem? EheInfo { get; private set; } = null;

    /// <summary>
    ///     Gets the bearing name.
    /// </summary>
    public string? BearingName
    {
        get
        {
            var value = GetBearingValue();
            return GetBearingName(value);
        }
    }

    /// <summary>
    ///     Gets the underlying geometry shape associated with the viewmodel
    /// </summary>
    public IGeometry? Geometry
    {
        get => _geometry;
        set => SetProperty(ref _geometry, value);
    }

    /// <summary>
    ///     Gets or sets the time stamp of the geometry.  Uses the time of the last gps position in the shape if there is one.
    /// </summary>
    public DateTime? TimeStamp
    {
        get
        {
            switch (_geometry)
            {
                case GnssPosition pos when pos.TimeStamp.HasValue:
                {
                    return pos.TimeStamp;
                }
                case Line3D line3D:
                {
                    var position = line3D.Points?.LastOrDefault(p => p is GnssPosition { TimeStamp: not null }) as GnssPosition;
                    if (position is { TimeStamp: not null }) return position.TimeStamp;
                    break;
                }
                case Line2D line2D:
                {
                    var position = line2D.Points?.LastOrDefault(p => p is GnssPosition { TimeStamp: not null }) as GnssPosition;
                    if (position is { TimeStamp: not null }) return position.TimeStamp;
                    break;
                }
                case Polygon3D polygon3D:
                {
                    var position = polygon3D.Rings?.FirstOrDefault()?.LastOrDefault(p => p is GnssPosition { TimeStamp: not null }) as GnssPosition;
                    if (position is { TimeStamp: not null }) return position.TimeStamp;
                    break;
                }
                case Polygon2D polygon2D:
                {
                    var position = polygon2D.Rings?.FirstOrDefault()?.LastOrDefault(p => p is GnssPosition { TimeStamp: not null }) as GnssPosition;
                    if (position is { TimeStamp: not null }) return position.TimeStamp;
                    break;
                }
            }

            return _timeStamp;
        }
        set => SetProperty(ref _timeStamp, value);
    }

    /// <summary>
    ///     Gets the time when the GPS Receiver received the location data for this shape.
    /// </summary>
    public DateTime? ReceiveTimeStamp
    {
        get
        {
            switch (_geometry)
            {
                case GnssPosition pos when pos.ReceiveTime.HasValue:
                {
                    return pos.ReceiveTime.Value;
                }
                case Line3D line3D:
                {
                    var position = line3D.Points?.LastOrDefault(p => p is GnssPosition { ReceiveTime: not null }) as GnssPosition;
                    if (position is { ReceiveTime: not null }) return position.ReceiveTime.Value;
                    break;
                }
                case Line2D line2D:
                {
                    var position = line2D.Points?.LastOrDefault(p => p is GnssPosition { ReceiveTime: not null }) as GnssPosition;
                    if (position is { ReceiveTime: not null }) return position.ReceiveTime.Value;
                    break;
                }
                case Polygon3D polygon3D:
                {
                    var position = polygon3D.Rings?.FirstOrDefault()?.LastOrDefault(p => p is GnssPosition { ReceiveTime: not null }) as GnssPosition;
                    if (position is { ReceiveTime: not null }) return position.ReceiveTime.Value;
                    break;
                }
                case Polygon2D polygon2D:
                {
                    var position = polygon2D.Rings?.FirstOrDefault()?.LastOrDefault(p => p is GnssPosition { ReceiveTime: not null }) as GnssPosition;
                    if (position is { ReceiveTime: not null }) return position.ReceiveTime.Value;
                    break;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Gets the application settings
    /// </summary>
    public IAppSettings Settings { get; }

    /// <summary>
    ///     Gets the desired unit system.
    /// </summary>
    public UnitSystem Units => Settings.UnitSystem;

    /// <summary>
    ///     Gets the commands available on this view model
    /// </summary>
    public IReadOnlyList<MenuItem> Actions => _actions.Value;

    /// <summary>
    ///     Gets a collection of info items about this geometry to show on the ui
    /// </summary>
    public IEnumerable<InfoItem> InfoItems => _infoItems.Value;

    /// <summary>
    ///     Gets whether the label is visible
    /// </summary>
    public bool ShowLabel => IsLabelVisible && IsLabelOverlapped != true && IsVisible;

    /// <summary>
    ///     Gets or sets whether the label is visible
    /// </summary>
    public virtual bool IsLabelVisible
    {
        get
        {
            // Once a label child exists, it is the source of truth for label visibility, and the
            // local flag is not consulted.
            if (_labelGeometry != null) return _labelGeometry.IsLabelVisible;
            return _isLabelVisible && !string.IsNullOrEmpty(Label);
        }
        set
        {
            if (_isLabelVisible == value) return;
            _isLabelVisible = value;
                
            // The child's IsLabelVisible setter runs this same logic on the child, which cascades
            // down any chain of label view models. The child's visibility then follows its label
            // flag.
            if (_labelGeometry != null && _labelGeometry.IsLabelVisible != value)
            {
                _labelGeometry.IsLabelVisible = value && IsVisible;
                _labelGeometry.IsVisible = _labelGeometry.IsLabelVisible;
            }
            OnPropertyChanged(nameof(IsLabelVisible));
            OnPropertyChanged(nameof(ShowLabel));
        }
    }

    /// <summary>
    /// Gets or sets whether to show the "icon" on this shape or point.
    /// A label view model created by <see cref="CreateLabelGeometryViewModel"/> starts with this set to false.
    /// </summary>
    public bool ShowIcon
    {
        get => _showIcon;
        set => SetProperty(ref _showIcon, value);
    }

    /// <summary>
    ///     Gets or sets whether this view model shall be excluded from contributing to the outer
    ///     extent or from responding to hit tests involving intersections
    /// </summary>
    public bool ExcludeFromExtentAndHitTest { get; set; }

    /// <summary>
    ///     Gets if this point is selected or not
    /// </summary>
    public virtual bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    ///     The command to run if tapped
    /// </summary>
    public AsyncRelayCommand? ClickCommand
    {
        get => _clickCommand;
        set => SetProperty(ref _clickCommand, value);
    }

    /// <summary>
    ///     Gets if this geometry type supports labels that are currently independent from the shape.
    /// </summary>
    public bool SupportsIndependentLabelGeometry { get; set; }

    /// <summary>
    ///     Gets if this <see cref="ScreenGeometryViewModel"/> has a label geometry created for it
    /// </summary>
    public bool HasLabelGeometry => _labelGeometry != null;

    bool? _isLabelOverlapped = null;

    /// <summary>
    /// Gets or sets the label offset to apply to the label geometry view model position
    /// </summary>
    public LabelOffsetData? LabelOffset
    {
        get => _labelOffset;
        set => SetProperty(ref _labelOffset, value);
    }

    /// <summary>
    /// Gets if this <see cref="ScreenGeometryViewModel"/> is being used as the label geometry of another viewmodel
    /// </summary>
    public bool IsLabelViewModel { get; private set; }

    /// <summary>
    ///     Gets or sets if the label is highlighted.
    /// </summary>
    public bool IsLabelSelected
    {
        get => _isLabelSelected;
        set => SetProperty(ref _isLabelSelected, value);
    }

    /// <summary>
    ///     Gets whether this is a shape icon
    /// </summary>
    public bool IsShapeIcon => _icon.IsShapeIcon();

    /// <summary>
    ///     Gets the shape type for this icon
    /// </summary>
    public SimpleShapeType ShapeIconType => _icon.ToShapeType();

    /// <summary>
    /// Gets the border thickness of the geometry
    /// </summary>
    public virtual double StrokeThickness => 0;

    /// <summary>
    ///     Gets or sets a scale to give to the geometry viewmodel to adjust its size
    /// </summary>
    public virtual double Scale
    {
        get => _scale;
        set => SetProperty(ref _scale, value);
    }

    /// <summary>
    ///     Gets the type of geometry these view models represent
    /// </summary>
    public GeometryType GeometryType => Geometry!.GeometryType;

    /// <summary>
    /// Gets the bounding box for this geometry
    /// </summary>
    public GeographicBoundingBox BoundingBox => _boundingBox ??= CreateBoundingBox();

    /// <summary>
    /// Gets or sets if this shape's label is too close to another geometry point
    /// </summary>
    public bool? IsLabelOverlapped
    {
        get => _isLabelOverlapped;
        set
        {
            // ShowLabel depends on this value, so the old ShowLabel is captured first, and a
            // change is raised only if the result differs.
            var shown = ShowLabel;
            if (SetProperty(ref _isLabelOverlapped, value))
            {
                if (_labelGeometry != null)
                {
                    _labelGeometry.IsLabelOverlapped = value;
                }

                if (shown != ShowLabel)
                {
                    OnPropertyChanged(nameof(ShowLabel));
                }
            }
        }
    }
    
    private GeographicBoundingBox CreateBoundingBox()
    {
        // GetBottomLeft supplies the minimum X and Y and GetTopRight the maximum. Y is passed
        // before X, so the box receives latitude before longitude for each corner. Both throw on a
        // geometry with no points, because the null results are dereferenced.
        var topLeft = GetBottomLeft();
        var bottomRight = GetTopRight();
        return new GeographicBoundingBox(topLeft!.Y, topLeft.X, bottomRight!.Y, bottomRight.X);
    }

    /// <summary>
    ///     Gets the well-known text representation for this shape
    /// </summary>
    /// <returns>well-known text string</returns>
    public string ToWKt()
    {
        return Geometry!.ToWKt();
    }

    /// <summary>
    ///     Gets a geometry binary
    /// </summary>
    /// <returns>well-known binary bytes</returns>
    public byte[] ToWkb()
    {
        return Geometry!.ToWkb();
    }

    /// <summary>
    ///     Adds a remove option to the actions available on this shape
    /// </summary>
    /// <param name="onRemove"></param>
    public void AddRemoveAction(Action<ScreenGeometryViewModel> onRemove)
    {
        _removeAction = onRemove;
        // If the actions were already built, ConfigureActions has run without a remove action, so
        // the item is appended here. Calling this twice after creation adds two remove items.
        if (_actions.IsValueCreated)
        {

            var removeItem = new MenuItem(Remove, StringResources.Map_RemoveAction, AppIcon.Trash);
            _actions.Value.Add(removeItem);
        }
    }

    /// <summary>
    ///     Adds the point specific info items (position, altitude and accuracy)
    /// </summary>
    /// <param name="infoItems"></param>
    private void AddPointGeometryMenuItems(ObservableCollection<InfoItem> infoItems)
    {
        infoItems.Add(new InfoItem(true));
        infoItems.Add(new InfoItem(nameof(Position), () => Position, this) { FontSize = 16 });
        if (Geometry is GnssPosition { Accuracy: not null } position)
        {
            string? seaLevelAltitude;
            switch (Units)
            {
                case UnitSystem.Imperial:
                    seaLevelAltitude = $"{new UnitValue(position.SeaLevelAltitude, Unit.Meter).ConvertTo(Unit.Feet).ToDouble():N0} {Unit.Feet.ToShortString()}";
                    break;
                case UnitSystem.Metric:
                    seaLevelAltitude = $"{position.SeaLevelAltitude:N0} {Unit.Meter.ToShortString()}";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            infoItems.Add(new InfoItem(seaLevelAltitude) {FontSize = 16});
            if (position.Accuracy.EstimatedHorizontalError != null)
            {
                EheInfo = GetEheInfoItem(position);
                infoItems.Add(EheInfo!);
            }
        }
    }

    /// <summary>
    /// Gets an info item to display GPS Accuracy data.
    /// </summary>
    /// <param name="position"></param>
    /// <returns></returns>
    private InfoItem? GetEheInfoItem(GnssPosition? position)
    {
        var hasAccuracyData = position?.Accuracy is { EstimatedHorizontalError: not null };

        if (!hasAccuracyData)
        {
            return null;
        }

        var valueMeters = position!.Accuracy!.EstimatedHorizontalError!.Value;
        var value = GetEheDisplayValue(position.Accuracy.EstimatedHorizontalError!.Value, Units);
        var item = new InfoItem(value) {FontSize = 16};
        // The color bands are in meters, whatever the display units: under 0.3, under 1, under 2,
        // under 3, and anything else. For example, 0.25 m falls in the first, bold band.
        if (valueMeters < 0.3)
        {
            item.Color = "#2196F3";
            item.IsBold = true;
        }
        else if (valueMeters < 1)
        {
            item.Color = "#4CAF50";
        }
        else if (valueMeters < 2)
        {
            item.Color = "#FFC107";
        }
        else if (valueMeters < 3)
        {
            item.Color = "#FFAC00";
        }
        else
        {
            item.Color = "#FF0000";
        }

        return item;
    }

    /// <summary>
    /// Returns an EHE display value based on the given standardized meter value and unit system.
    /// </summary>
    /// <param name="eheMeters">The Estimated Horizontal Error in meters (standardized).</param>
    /// <param name="units">The user's desired unit system.</param>
    /// <returns>A formatted string.</returns>
    public static string GetEheDisplayValue(double eheMeters, UnitSystem units)
    {
        string value;
        string displayUnit;

        switch (units)
        {
            case UnitSystem.Imperial:
                // Below 0.3 m the value switches to a finer unit so that small errors keep
                // significant digits. For example, 0.25 m shows as 9.8 inches or 25 centimeters.
                if (eheMeters < 0.3)
                {
                    var uv = new UnitValue(eheMeters, Unit.Meter).ConvertTo(Unit.Inches);
                    value = uv.ToDouble().ToString("0.#");
                    displayUnit = Unit.Inches.ToShortString();
                }
                else
                {
                    var uv = new UnitValue(eheMeters, Unit.Meter).ConvertTo(Unit.Feet);
                    value = uv.ToDouble().ToString("0.##");
                    displayUnit = Unit.Feet.ToShortString();
                }
                break;
            case UnitSystem.Metric:
                if (eheMeters < 0.3)
                {
                    var uv = new UnitValue(eheMeters, Unit.Meter).ConvertTo(Unit.Centimeters);
                    value = uv.ToDouble().ToString("0.#");
                    displayUnit = Unit.Centimeters.ToShortString();
                }
                else
                {
                    value = eheMeters.ToString("0.##");
                    displayUnit = Unit.Meter.ToShortString();
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return string.Format(StringResources.Map_EheDisplayFormat, value, displayUnit);
    }

    /// <summary>
    ///     Gets the position string for the geometry in argument
    /// </summary>
    /// <param name="pointGeo">Geometry to convert to a position string</param>
    /// <returns></returns>
    private string? ToPositionString(IGeometry? pointGeo)
    {
        if (pointGeo is GnssPosition gps)
        {
            return gps.ToString("DD.DDDDDDD", "DD.DDDDDDD");
        }

        // Plain points are wrapped with zero altitude only for formatting, and they get one fewer
        // decimal place than GNSS positions.
        if (pointGeo is Point2D pt && pt != null)
        {
            // convert to gnssposition to get proper rounding
            var pos = new GnssPosition(pt.Y, pt.X, 0);
            return pos.ToString("DD.DDDDDD", "DD.DDDDDD");
        }

        return null;
    }

    private void Remove(MenuItem obj)
    {
        if (_removeAction != null)
        {
            _removeAction(this);
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The stopwatch is stopped so that a running TimeAgo loop exits. Clearing MapLayer also
        // clears the label child's layer through the setter.
        if (!disposing) return;
        _timer?.Stop();
        MapLayer = null;
        _infoItems = null!;
        _distanceItem = null!;
        _bearingItem = null!;
        IsDisposed = true;
        OnPropertyChanged(nameof(IsDisposed));
    }

    /// <summary>
    ///     Gets whether this view model has been disposed.
    /// </summary>
    public bool IsDisposed { get; private set; }

    /// <summary>
    /// This is async void and runs on a fire-and-forget basis. It raises TimeAgo changes every
    /// delay for up to 60 seconds of stopwatch time and stops early once Dispose stops the
    /// stopwatch. While the stopwatch is running, further calls return at once, so at most one loop
    /// runs.
    /// </summary>
    private async void StartTimeAgoChangedNotifier()
    {
        // The loop measures its age from TimeStamp only, while the displayed text prefers
        // ReceiveTimeStamp.
        if (TimeStamp == null) return;
        if (_timer == null)
        {
            _timer = new Stopwatch();
        }

        var timestamp = TimeStamp.Value;
        if (_timer.IsRunning) return;
        _timer.Start();
        var delayTime = 500;
        while (_timer.Elapsed < TimeSpan.FromSeconds(60) && _timer.IsRunning)
        {
            await Task.Delay(delayTime);
            var timeag = DateTime.UtcNow - timestamp;
            OnPropertyChanged(nameof(TimeAgo));
            // 10000 seconds can never be reached within the 60 second loop window when starting
            // from "just now", so the delay stays at 500 ms in practice.
            if (timeag.TotalSeconds > 10000)
            {
                delayTime = 1000;
            }
        }

        _timer.Stop();
    }

    /// <summary>
    /// Gets the closest point on the geometry to the current device location.
    /// 
    /// This should never return the device location for type geometries that aren't a point (i.e. line polygon)
    /// </summary>    
    /// <returns><see cref="Point2D"/> or the last point of the geometry if there is no current location</returns>
    public Point2D? GetClosestPoint()
    {
        var current = CurrentLocation;
        return GetClosestPoint(current);
    }

    /// <summary>
    ///     Gets the closest point on the geometry from a starting point
    /// </summary>
    /// <param name="current">The starting point</param>
    /// <returns>Closest Point2D</returns>
    /// <exception cref="NotImplementedException">Throws this if the geometry type is unknown</exception>
    protected internal Point2D? GetClosestPoint(Point2D? current)
    {
        // With no device fix, the last vertex stands in for the closest point, so Position still
        // has a value.
        if (current == null) return GetLastPoint();
        switch (GeometryType)
        {
            case GeometryType.Point2D:
            case GeometryType.Point3D:
                return (Point2D) Geometry!;
            // Multi types are cast to the 3D classes and single types to the 2D classes; a
            // geometry whose class does not match its GeometryType throws InvalidCastException.
            case GeometryType.Line3D:
                var line = (Line3D) Geometry!;
                var (lineClosest, _) = line.Points.GetClosestPoint(current);
                return lineClosest;
            case GeometryType.Polygon3D:
                var polygon = (GARRINIX.Geometry.Polygon3D) Geometry!;
                // Only the outer (first) ring is searched, so holes never count as the closest
                // edge. First throws on a polygon with no rings.
                var (polygonClosest, _) = polygon.Rings.First().GetClosestPoint(current);
                return polygonClosest;
            case GeometryType.Line2D:
                var multiLine = (Line2D) Geometry!;
                var (lineClosestPoint, _) = multiLine.Points.GetClosestPoint(current);
                return lineClosestPoint;
            case GeometryType.Polygon2D:
                var multiPolygon = (Polygon2D) Geometry!;
                var (closestPoint, _) = multiPolygon.Rings.First().GetClosestPoint(current);
                return closestPoint;
            default:
                throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Gets the distance away from the closest point on the geometry.
    /// </summary>
    /// <returns></returns>
    public GeoDistance? GetDistanceAway()
    {
        var position = CurrentLocation;
        if (position == null) return null;
        var closestPoint = GetClosestPoint();
        if (closestPoint == null) return null;
        return position.DistanceTo(closestPoint);
    }

    /// <summary>
    /// Gets the elevation change from one point to another.
    /// </summary>
    /// <param name="point1"></param>
    /// <param name="point2"></param>
    /// <returns></returns>
    public string? GetElevationChange(Point3D? point1, Point3D? point2)
    {
        // NaN elevation on either side means the height is unknown, so no change is reported.
        if (point1 == null || point2 == null || double.IsNaN(point1.Z) || double.IsNaN(point2.Z)) return null;
        // Both heights at exactly zero are treated as having no altitude data, not as equal
        // heights.
        if (point1.Z == 0 && point2.Z == 0) return null;
        var dist = new GeoDistance(point1.Z - point2.Z);
        if (dist.Meters == 0) return null;
        if (dist.Meters < 0)
        {
            return dist.ToString(Units) ?? "";
        }

        // Only rises get an explicit sign, because negative distances already format with a minus.
        // For example, a point at 120 m seen from 100 m gives +20 m.
        return "+" + dist.ToString(Units);
    }

    /// <summary>
    /// Gets the bearing to the closest point.    
    /// </summary>    
    public double? GetBearingValue()
    {
        if (Geometry == null) return null;
        var location = CurrentLocation;
        if (location != null)
        {
            switch (GeometryType)
            {
                case GeometryType.Point2D:
                case GeometryType.Point3D:
                {
                    var point = (Point2D?) Geometry;
                    if (point == null) return null;
                    return location.GetBearing(point);
                }
                case GeometryType.Line2D:
                case GeometryType.Line3D:
                {
                    switch (Geometry)
                    {
                        case Line2D line:
                        {
                            var (closestPoint, _) = line.Points.GetClosestPoint(location);
                            if (closestPoint == null) return null;
                            return location.GetBearing(closestPoint);
                        }
                        case Line3D line:
                        {
                            var (closestPoint, _) = line.Points.GetClosestPoint(location);
                            if (closestPoint == null) return null;
                            return location.GetBearing(closestPoint);
                        }
                        default:
                            throw new NotSupportedException($"Unknown Line geometry type {Geometry?.GetType()}");
                    }
                }
                case GeometryType.Polygon2D:
                case GeometryType.Polygon3D:
                {
                    switch (Geometry)
                    {
                        case Polygon2D polygon:
                        {
                            // Unlike GetClosestPoint, an empty polygon gives a null bearing here
                            // instead of throwing.
                            if (polygon.Rings?.Count > 0)
                            {
                                var (closestPoint, _) = polygon.Rings.First().GetClosestPoint(location);
                                if (closestPoint == null) return null;
                                return location.GetBearing(closestPoint);
                            }

                            break;
                        }
                        case Polygon3D polygon:
                        {
                            if (polygon.Rings?.Count > 0)
                            {
                                var (closestPoint, _) = polygon.Rings.First().GetClosestPoint(location);
                                if (closestPoint == null) return null;
                                return location.GetBearing(closestPoint);
                            }

                            break;
                        }
                        default:
                            throw new NotSupportedException($"Unknown Line geometry type {Geometry?.GetType()}");
                    }

                    return null;
                }
                default:
                    throw new NotImplementedException();
            }
        }

        return null;
    }

    /// <summary>
    /// Turns a numeric value into a general geo directional name.
    /// N, NE, E, SE, S, SW, W, NW
    /// 
    /// The numeric input is Normalized between 0-360
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    private static string? GetBearingName(double? value)
    {
        if (!value.HasValue) return null;
        // The remainder operator keeps the sign, so a negative bearing stays negative. For
        // example, -10 matches the "< 22.5" test and returns N, while -30 also returns N. The "--"
        // result is reached only for NaN.
        value %= 360;
        // Each sector is 45 degrees wide and centred on its compass point; north wraps across 0,
        // covering 337.5 up to 22.5.
        if (value < 22.5 || value >= 337.5) return "N";
        if (value >= 22.5 && value < 67.5) return "NE";
        if (value >= 67.5 && value < 112.5) return "E";
        if (value >= 112.5 && value < 157.5) return "SE";
        if (value >= 157.5 && value < 202.5) return "S";
        if (value >= 202.5 && value < 247.5) return "SW";
        if (value >= 247.5 && value < 292.5) return "W";
        if (value >= 292.5 && value < 337.5) return "NW";
        return "--";
    }

    /// <summary>
    ///     Forces the properties that contain runtime information about the location and the geometry
    ///     to invalidate notifying the properties have changed
    /// </summary>
    public void Invalidate()
    {
        // Disposal nulls the lazy item fields, so this guard must come before they are touched.
        if (IsDisposed) return;
        // Distance and bearing rows are hidden without a fix because their getters would return
        // null.
        if (CurrentLocation == null)
        {
            if (_distanceItem.IsValueCreated)
            {
                _distanceItem.Value.IsVisible = false;
            }

            if (_bearingItem.IsValueCreated)
            {
                _bearingItem.Value.IsVisible = false;
            }
        }
        else
        {
            if (_distanceItem.IsValueCreated)
            {
                _distanceItem.Value.IsVisible = true;
            }

            if (_bearingItem.IsValueCreated)
            {
                _bearingItem.Value.IsVisible = true;
            }
        }

        OnPropertyChanged(nameof(TimeAgo));
        OnPropertyChanged(nameof(ElevationChange));
        OnPropertyChanged(nameof(DistanceAway));
        OnPropertyChanged(nameof(Bearing));
        OnPropertyChanged(nameof(BearingName));
        OnPropertyChanged(nameof(DisplayBearing));
        OnPropertyChanged(nameof(BearingValue));
        OnPropertyChanged(nameof(TimeStamp));
        OnPropertyChanged(nameof(Units));
    }

    /// <summary>
    /// Run every time the geometry's context menu is requested.    
    /// </summary>
    /// <returns>
    /// Return true to stop the event from propagate or false to continue.
    /// </returns>
    public bool OnShowMenu()
    {
        // The runtime properties are refreshed so the menu shows current distance and bearing.
        // Returning false lets the event continue propagating.
        Invalidate();
        return false;
    }
    
    /// <summary>
    /// Event emitted when a geometry viewmodel is requesting the menu be shown.
    /// </summary>   
    public event EventHandler<HandledEventArgs>? ShowMenuRequested;

    /// <summary>
    /// Gets the geometry to display the label on.
    ///     If this geometry type has a label geometry it uses that.
    ///     Else If geometry is a point it uses the point.
    ///     Else if geometry is a polygon/polyline it uses the last point.
    /// </summary>
    /// <returns>Geometry to place the text with</returns>
    public Point2D? GetLabelPoint()
    {
        if (HasLabelGeometry)
        {
            var label = GetLabelGeometryViewModel()!;
            return label.GetLastPoint();
        }
        // CreateLabelGeometry is computed afresh on every call when no label child exists; the
        // fallbacks are used only when it yields null.
        var newLabelPoint = CreateLabelGeometry();
        if (newLabelPoint != null) return newLabelPoint;
        return GetLastPoint() ?? GetClosestPoint();
    }

    /// <summary>
    /// Gets the last point on the geometry for path finding generally.
    /// </summary>
    /// <returns></returns>
    public Point2D? GetLastPoint()
    {
        switch (Geometry)
        {
            case Point2D geo: return geo;
            case Line2D line:
            {
                if (line.Points == null || line.Points.Count == 0) return null;
                return line.Points.LastOrDefault();
            }
            case Polyline2D polyline:
            {
                if (polyline.Points == null || polyline.Points.Count == 0) return null;
                return polyline.Points.LastOrDefault();
            }
            case Polyline3D polyline:
            {
                if (polyline.Points == null || polyline.Points.Count == 0) return null;
                return polyline.Points.LastOrDefault();
            }
            case Line3D line:
            {
                if (line.Points == null || line.Points.Length == 0) return null;
                return line.Points.LastOrDefault();
            }
            case Polygon2D polygon:
            {
                if (polygon.Rings == null || polygon.Rings.Count == 0 || polygon.Rings[0].Count == 0) return null;
                // Rings are stored closed, so the final entry repeats the first; Count - 2 picks
                // the last distinct vertex. A ring with a single entry would index -1 and throw.
                return polygon.Rings[0][polygon.Rings[0].Count - 2];
            }
            case Polygon3D polygon:
            {
                if (polygon.Rings == null || polygon.Rings.Count == 0 || polygon.Rings[0].Count == 0) return null;
                // Same closed-ring rule as the 2D case: Count - 2 skips the closing duplicate of
                // the first vertex.
                return polygon.Rings[0][polygon.Rings[0].Count - 2];
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Gets the bottom left of the geometry
    /// </summary>
    /// <returns></returns>
    public Point2D? GetBottomLeft()
    {
        switch (Geometry)
        {
            case Point2D geo: return geo;
            case Line2D line:
            {
                if (line.Points == null || line.Points.Count == 0) return null;
                // Min over nullable values ignores nulls, so NaN coordinates are skipped; if every
                // coordinate is NaN the result is null and the corner falls back to NaN. For X
                // values 3, NaN and 1, minx is 1.
                var minx = line.Points.Select(p => p.X).Min(x => double.IsNaN(x) ? null : x);
                var miny = line.Points.Select(p => p.Y).Min(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            case Polyline2D polyline:
            {
                if (polyline.Points == null || polyline.Points.Count == 0) return null;
                var minx = polyline.Points.Select(p => p.X).Min(x => double.IsNaN(x) ? null : x);
                var miny = polyline.Points.Select(p => p.Y).Min(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            case Polyline3D polyline:
            {
                if (polyline.Points == null || polyline.Points.Count == 0) return null;
                var minx = polyline.Points.Select(p => p.X).Min(x => double.IsNaN(x) ? null : x);
                var miny = polyline.Points.Select(p => p.Y).Min(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            case Line3D line:
            {
                if (line.Points == null || line.Points.Length == 0) return null;
                var minx = line.Points.Select(p => p.X).Min(x => double.IsNaN(x) ? null : x);
                var miny = line.Points.Select(p => p.Y).Min(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            case Polygon2D polygon:
            {
                if (polygon.Rings == null || polygon.Rings.Count == 0 || polygon.Rings[0].Count == 0) return null;
                var minx = polygon.Rings.First().Select(p => p.X).Min(x => double.IsNaN(x) ? null : x);
                var miny = polygon.Rings.First().Select(p => p.Y).Min(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            case Polygon3D polygon:
            {
                if (polygon.Rings == null || polygon.Rings.Count == 0 || polygon.Rings[0].Count == 0) return null;
                var minx = polygon.Rings.First().Select(p => p.X).Min(x => double.IsNaN(x) ? null : x);
                var miny = polygon.Rings.First().Select(p => p.Y).Min(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Finds the topright
    /// </summary>
    /// <returns></returns>
    public Point2D? GetTopRight()
    {
        switch (Geometry)
        {
            case Point2D geo: return geo;
            case Line2D line:
            {
                if (line.Points == null || line.Points.Count == 0) return null;
                var minx = line.Points.Select(p => p.X).Max(x => double.IsNaN(x) ? null : x);
                var miny = line.Points.Select(p => p.Y).Max(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            case Polyline2D polyline:
            {
                if (polyline.Points == null || polyline.Points.Count == 0) return null;
                var minx = polyline.Points.Select(p => p.X).Max(x => double.IsNaN(x) ? null : x);
                var miny = polyline.Points.Select(p => p.Y).Max(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            case Polyline3D polyline:
            {
                if (polyline.Points == null || polyline.Points.Count == 0) return null;
                var minx = polyline.Points.Select(p => p.X).Max(x => double.IsNaN(x) ? null : x);
                var miny = polyline.Points.Select(p => p.Y).Max(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            case Line3D line:
            {
                if (line.Points == null || line.Points.Length == 0) return null;
                var minx = line.Points.Select(p => p.X).Max(x => double.IsNaN(x) ? null : x);
                var miny = line.Points.Select(p => p.Y).Max(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            case Polygon2D polygon:
            {
                if (polygon.Rings == null || polygon.Rings.Count == 0 || polygon.Rings[0].Count == 0) return null;
                var minx = polygon.Rings.First().Select(p => p.X).Max(x => double.IsNaN(x) ? null : x);
                var miny = polygon.Rings.First().Select(p => p.Y).Max(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            case Polygon3D polygon:
            {
                if (polygon.Rings == null || polygon.Rings.Count == 0 || polygon.Rings[0].Count == 0) return null;
                var minx = polygon.Rings.First().Select(p => p.X).Max(x => double.IsNaN(x) ? null : x);
                var miny = polygon.Rings.First().Select(p => p.Y).Max(x => double.IsNaN(x) ? null : x);
                return new Point2D(minx ?? double.NaN, miny ?? double.NaN);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Gets the geometry for the label for this  geometry view model viewmodel.
    /// </summary>
    /// <returns></returns>
    public virtual ScreenGeometryViewModel? GetLabelGeometryViewModel()
    {
        if (_labelGeometry != null) return _labelGeometry;
        // this type does not support the creation of independent labeling geometry
        if (Geometry == null || !SupportsIndependentLabelGeometry)
        {
            return null;
        }

        var point = CreateLabelGeometry();
        if (point == null) return null;
        // CreateLabelGeometryViewModel is virtual, and the child is cached so that later
        // forwarding always targets the same instance.
        return _labelGeometry ?? (_labelGeometry = CreateLabelGeometryViewModel(point));
    }

    /// <summary>
    /// Creates a new <see cref="ScreenGeometryViewModel"/> for the label point of this geometry.
    /// </summary>
    /// <param name="geometry">The geometry of the label (usually a point)</param>
    /// <returns><see cref="ScreenGeometryViewModel"/></returns>
    protected virtual ScreenGeometryViewModel CreateLabelGeometryViewModel(Point2D geometry)
    {
        ScreenGeometryViewModel viewModel;
        if (this is RecordScreenGeometry record)
        {
            viewModel = new RecordLabelGeometry(record, geometry);
        }
        else
        {
            viewModel = new ScreenGeometryViewModel(GeoLocator, Settings, geometry, Logger);
        }

        // The label child mirrors the parent's display state at creation time. Later changes reach
        // it only through the setters that forward to _labelGeometry: MapLayer, IsVisible, Label,
        // IsLabelVisible and IsLabelOverlapped.
        viewModel.LabelOffset = LabelOffset;
        viewModel.Label = Label;
        viewModel.Color = Color;
        viewModel.Icon = Icon;
        viewModel.IsLabelVisible = IsLabelVisible;
        viewModel.IsSelected = IsSelected;
        viewModel.TimeStamp = TimeStamp;
        viewModel.IsLabelViewModel = true;
        viewModel.SupportsIndependentLabelGeometry = false;
        viewModel.MapLayer = MapLayer;
        viewModel.ShowIcon = false;

        // The parent's menu items are shared, not copied, so the same MenuItem instances
        // (including Remove, bound to the parent) appear on the label.
        if (Actions?.Count > 0)
        {

            foreach (var action in Actions)
            {
                viewModel._actions.Value.Add(action);
            }
        }

        return viewModel;
    }


    /// <summary>
    /// Creates a label point for a point or chooses a good point to render a label.
    /// if geometry is a point, returns a Geometry per the <see cref="ScreenGeometryViewModel.Geometry" /> property and
    /// <see cref="Geometry" />is NOT null then this value will be returned.
    /// if geometry is a point, returns  a Geometry per the <see cref="ScreenGeometryViewModel.Geometry" /> property and
    /// <see cref="Geometry" /> is null then a null will be returned.
    /// if geometry is NOT a point then a new geometry will be returned based on the current geometry shape of this geometry
    /// object
    /// </summary>
    /// <returns>geo property select as described above</returns>
    protected Point2D? CreateLabelGeometry()
    {
        return LabelPositioningHelper.GetLabelPositionForGeometry(Geometry);
    }

    /// <summary>
    /// The geometry's position on the map: the point itself, or the point a label would take for
    /// a line or polygon; null without a geometry.
    /// </summary>
    public Point2D? GetPosition() => LabelPositioningHelper.GetLabelPositionForGeometry(Geometry);

    /// <summary>Raises the <see cref="ShowMenuRequested"/> event.</summary>
    protected virtual Task RaiseShowMenuRequest(HandledEventArgs e)
    {
        // Handlers mark HandledEventArgs.Handled; with no handler, or none that handles it, a
        // warning is logged.
        ShowMenuRequested?.Invoke(this, e);
        if (!e.Handled)
        {
            Logger.LogWarning("Nothing handled context menu request");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Compares the items in current and previous and returns all of the added and removed items.
    /// </summary>
    /// <param name="next">This argument cannot have duplicates based on the <see cref="RecordScreenGeometry.GetKey"/> implementation.</param>
    /// <param name="previous">This argument cannot have duplicates based on the <see cref="RecordScreenGeometry.GetKey"/> implementation.</param> 
    /// <returns>A tuple containing the records to be added and the records to be removed.</returns>
    public static (ICollection<ScreenGeometryViewModel> addedItems, ICollection<ScreenGeometryViewModel> removedItems) FindDifferences(IEnumerable<ScreenGeometryViewModel> next, IEnumerable<ScreenGeometryViewModel> previous)
    {
        var removed = new List<ScreenGeometryViewModel>();
        var added = new List<ScreenGeometryViewModel>();
        // Records are matched by key, ignoring case. TryAdd keeps the first item for a duplicate
        // key and drops the rest silently.
        var recordsPrevious = new Dictionary<string, ScreenGeometryViewModel>(StringComparer.OrdinalIgnoreCase);
        var recordsCurrent = new Dictionary<string, ScreenGeometryViewModel>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in previous)
        {
            // Items that are not records have no stable key, so they always count as removed from
            // previous and added from next, even if they are the same instance.
            if (item is not RecordScreenGeometry recordGeo)
            {
                removed.Add(item);
                continue;
            }

            recordsPrevious.TryAdd(recordGeo.GetKey(), recordGeo);
        }

        foreach (var item in next)
        {
            if (item is not RecordScreenGeometry recordGeo)
            {
                added.Add(item);
                continue;
            }

            recordsCurrent.TryAdd(recordGeo.GetKey(), recordGeo);
        }

        // anything that exists in previous and doesn't exist in current was removed
        foreach (var recordPrevKv in recordsPrevious)
        {
            if (!recordsCurrent.ContainsKey(recordPrevKv.Key))
            {
                removed.Add(recordPrevKv.Value);
            }
        }

        // anything that exists in current and didn't exist in previous was added
        foreach (var recordCurrKv in recordsCurrent)
        {
            if (!recordsPrevious.ContainsKey(recordCurrKv.Key))
            {
                added.Add(recordCurrKv.Value);
            }
        }

        return (added, removed);
    }

    /// <summary>
    /// Gets a key that uniquely identifies this object when searching for the object in a collection
    /// </summary>
    /// <returns>A key value that is unique for the current shape</returns>
    public virtual string GetKey()
    {
        // The base key is the hash code, which is unique per instance only for reference-hashed
        // objects. Equal keys may still collide.
        return GetHashCode().ToString();
    }
}
