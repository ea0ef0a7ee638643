using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core.Units;
using DorneBex.Gis.Units;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.Map.Measuring;

/// <summary>
/// The in-session state of the map measuring tool: the chosen tool, its
/// placed points or freehand trace, any engaged snap points, and the live
/// readout derived from those.
/// </summary>
public partial class MeasureSessionViewModel : ViewModelBase
{
    private readonly IGeometryMeasurements _measurements;

    private readonly List<MeasurePoint> _points = [];
    private readonly List<Point2D> _freehand = [];

    public IReadOnlyList<MeasureTool> AvailableTools { get; } = (MeasureTool[])Enum.GetValues(typeof(MeasureTool));

    public MeasureSessionViewModel(IAppSettings settings, IGeometryMeasurements measurements, ILoggerFactory loggerFactory)
        : base(loggerFactory.CreateLogger<MeasureSessionViewModel>())
    {
        ArgumentNullException.ThrowIfNull(settings);
        _measurements = measurements ?? throw new ArgumentNullException(nameof(measurements));

        // Units are read from settings only once, here. After that, later changes come only from
        // the unit commands.
        _units = MeasureUnits.FromSettings(settings);
        // The result must exist before any recompute. It starts out as the empty result for the
        // default tool.
        _result = MeasureResult.Empty(_tool);
    }

    #region Observable properties

    [ObservableProperty]
    private MeasureTool _tool;

    [ObservableProperty]
    private bool _isEngaged;

    [ObservableProperty]
    private bool _isToolPickerOpen;

    [ObservableProperty]
    private bool _isDone;

    /// <summary>User-chosen display units.</summary>
    [ObservableProperty]
    private MeasureUnits _units;

    [ObservableProperty]
    private bool _isUnitsPopoverOpen;

    [ObservableProperty]
    private MeasureUnitSection _expandedUnitSection;

    [ObservableProperty]
    private bool _isSnappingEnabled = true;

    [ObservableProperty]
    private bool _isCrosshairMode = true;

    /// <summary>
    /// The crosshair-mode choice measurement starts with, set by
    /// <see cref="SetDefaultCrosshairMode"/> and restored by <see cref="EndSession"/>
    /// when the session wraps up.
    /// </summary>
    private bool _crosshairModeDefault = true;

    /// <summary>
    /// Sets the host's default crosshair mode, restored by <see cref="EndSession"/>
    /// when measurement ends. Applied right away while no session is engaged.
    /// </summary>
    public void SetDefaultCrosshairMode(bool enabled)
    {
        _crosshairModeDefault = enabled;
        // While a session is engaged, the new default waits until EndSession, so the crosshair
        // mode does not flip under the user in the middle of a measurement.
        if (!IsEngaged)
        {
            IsCrosshairMode = enabled;
        }
    }

    /// <summary>
    /// The floating crosshair's snapped point and its label; see
    /// <see cref="SetCenter"/> for the convention that one does not exist
    /// without the other (checked by <see cref="IsCenterSnapped"/>).
    /// </summary>
    [ObservableProperty]
    private string? _centerSnapLabel;

    [ObservableProperty]
    private Point2D? _centerLocation;

    public bool IsCenterSnapped => !string.IsNullOrEmpty(CenterSnapLabel);

    [ObservableProperty]
    private MeasureResult _result;

    /// <summary>
    /// Live cursor position over the map, used as a temporary preview endpoint
    /// for the segment currently being placed so the readout reflects where
    /// the next point would land, not just committed points. Never committed.
    /// </summary>
    [ObservableProperty]
    private Point2D? _hoverLocation;

    /// <summary>
    /// Snap label for <see cref="HoverLocation"/> — present while the cursor
    /// is locked to existing content, null while it is over empty space.
    /// </summary>
    public string? HoverSnapLabel { get; private set; }

    public void SetHover(Point2D? location, string? snapLabel)
    {
        // The label is set before the location. That way, handlers raised by the location change
        // already see the matching label.
        HoverSnapLabel = snapLabel;
        HoverLocation = location;
    }

    #endregion

    #region Derived state

    public bool IsPathToolActive => IsEngaged && Tool == MeasureTool.Path;

    /// <summary>
    /// Whether the active tool supports snapping — distance, circle, and polygon do;
    /// the freehand path tool does not.
    /// </summary>
    public bool SupportsSnapping => Tool is MeasureTool.Distance or MeasureTool.Circle or MeasureTool.Polygon;

    public bool IsCrosshairActive => IsEngaged && IsCrosshairMode && SupportsSnapping;

    public IReadOnlyList<MeasurePoint> Points => _points;

    public IReadOnlyList<Point2D> FreehandPoints => _freehand;

    /// <summary>
    /// The start of the segment being placed right now: the last committed
    /// point, or for circle the single center point before its radius is
    /// tapped. Null when the measurement is done or there is nothing
    /// committed to anchor from.
    /// </summary>
    public Point2D? PendingSegmentAnchor
    {
        get
        {
            if (IsDone || _points.Count == 0)
            {
                return null;
            }

            // For a circle, the center anchors the preview only until the radius point is placed.
            // With two points there is no pending segment.
            return Tool switch
            {
                MeasureTool.Circle => _points.Count == 1 ? _points[0].Location : null,
                MeasureTool.Distance or MeasureTool.Polygon => _points[^1].Location,
                _ => null,
            };
        }
    }

    /// <summary>
    /// The tool tip: while a pin is held, the pinned point itself; otherwise
    /// the floating cursor/preview point. Null while neither is tracking.
    /// </summary>
    public Point2D? PendingSegmentEnd => CenterLocation ?? HoverLocation;

    /// <summary>
    /// Distance of the segment being placed, or empty when there is no anchor
    /// or no end point. Display-only live readout — never committed to
    /// <see cref="Result"/>.
    /// </summary>
    public string PendingSegmentDisplay
    {
        get
        {
            Point2D? anchor = PendingSegmentAnchor;
            Point2D? end = PendingSegmentEnd;
            if (anchor is null || end is null)
            {
                return string.Empty;
            }

            // With exactly two points this is the length of a single segment. For example, an
            // anchor and an end 120 m apart give a 120 m readout.
            GeoDistance distance = MeasureDistance(new[] { anchor, end });
            return FormatDistance(distance);
        }
    }

    /// <summary>
    /// This is false whenever the anchor or the end is missing, because PendingSegmentDisplay is
    /// empty then.
    /// </summary>
    public bool HasPendingSegment => !string.IsNullOrEmpty(PendingSegmentDisplay);

    #endregion

    #region Geometry operations

    /// <summary>
    /// Adds a measurement point at a tap location, with an optional snap label.
    /// For the circle tool the first call defines the center; the second defines
    /// the radius point and finishes the measurement.
    /// </summary>
    public void AddPoint(Point2D location, string? snapLabel = null)
    {
        MeasurePoint point = new(location, snapLabel);

        switch (Tool)
        {
            case MeasureTool.Circle:
                // A third tap after the circle is finished starts a new circle, with that tap as
                // its center. It does not extend the old one, so a circle never holds more than
                // two points.
                if (IsDone || _points.Count >= 2)
                {
                    _points.Clear();
                    _points.Add(point);
                    IsDone = false;
                }
                else
                {
                    _points.Add(point);
                    // The second tap sets the radius and finishes the circle. There is no Done
                    // step for the circle tool, so Done ignores it.
                    IsDone = _points.Count == 2;
                }
                break;
            case MeasureTool.Distance:
            case MeasureTool.Polygon:
                // Tapping after Done starts a new measurement. The old points are dropped instead
                // of being added to.
                if (IsDone)
                {
                    _points.Clear();
                    IsDone = false;
                }
                _points.Add(point);
                break;
            // Path points come only through the freehand methods. A tap here changes nothing and
            // skips Recompute.
            default:
                return;
        }

        Recompute();
    }

    public void BeginFreehand()
    {
        _freehand.Clear();
        IsDone = false;
        Recompute();
    }

    public void AppendFreehandPoint(Point2D location)
    {
        _freehand.Add(location);
        Recompute();
    }

    public void EndFreehand()
    {
        IsDone = true;
        Recompute();
    }

    #endregion

    #region Commands

    [RelayCommand]
    private void SetTool(MeasureTool tool)
    {
        IsEngaged = true;
        IsToolPickerOpen = false;
        Tool = tool;
    }

    [RelayCommand]
    private void ToggleToolPicker()
    {
        // A second press while the picker is already open ends the session altogether.
        if (IsEngaged && IsToolPickerOpen)
        {
            EndSession();
            return;
        }

        IsEngaged = true;
        IsToolPickerOpen = true;
    }

    [RelayCommand]
    private void Undo()
    {
        // Undo on the path tool throws away the whole trace rather than the last sample.
        if (Tool == MeasureTool.Path)
        {
            _freehand.Clear();
            IsDone = false;
        }
        else
        {
            if (_points.Count > 0)
            {
                _points.RemoveAt(_points.Count - 1);
            }
            // Removing any point reopens a finished measurement, so a later tap extends it instead
            // of starting over.
            IsDone = false;
        }

        Recompute();
    }

    [RelayCommand]
    private void Clear()
    {
        ResetGeometry();
        Recompute();
    }

    [RelayCommand]
    private void Done()
    {
        // Circle is left out on purpose: it finishes itself on its second point.
        if (Tool is MeasureTool.Distance or MeasureTool.Polygon or MeasureTool.Path)
        {
            IsDone = true;
            Recompute();
        }
    }

    [RelayCommand]
    private void SetLengthUnit(MeasureLengthUnit unit) => Units = Units with { Length = unit };

    [RelayCommand]
    private void SetAreaUnit(MeasureAreaUnit unit) => Units = Units with { Area = unit };

    [RelayCommand]
    private void SetBearingFormat(MeasureBearingFormat format) => Units = Units with { Bearing = format };

    [RelayCommand]
    private void ToggleUnitsPopover() => IsUnitsPopoverOpen = !IsUnitsPopoverOpen;

    [RelayCommand]
    private void ToggleUnitSection(MeasureUnitSection section) =>
        ExpandedUnitSection = ExpandedUnitSection == section ? MeasureUnitSection.None : section;

    [RelayCommand]
    private void ToggleSnapping() => IsSnappingEnabled = !IsSnappingEnabled;

    [RelayCommand]
    private void ToggleCrosshair() => IsCrosshairMode = !IsCrosshairMode;

    /// <summary>
    /// Sets or clears the floating crosshair's snapped point and its label. The
    /// two are set together: a point is either locked to known content
    /// (carrying a label) or freely floating, so checking the label
    /// (<see cref="IsCenterSnapped"/>) tells whether the point is snapped.
    /// </summary>
    public void SetCenter(Point2D? location, string? snapLabel)
    {
        // The label is assigned before the location, for the same reason as in SetHover.
        CenterSnapLabel = snapLabel;
        CenterLocation = location;
    }

    [RelayCommand]
    private void Exit() => EndSession();

    /// <summary>Ends the session entirely — no controls, no results. Called by <see cref="Exit"/> and by the context when it tears measurement down.</summary>
    public void EndSession()
    {
        // Geometry is cleared and recomputed first. This keeps the readout empty by the time the
        // controls hide.
        ResetGeometry();
        Recompute();
        IsEngaged = false;
        IsToolPickerOpen = false;
        IsUnitsPopoverOpen = false;
        // This restores the host's default, so a crosshair toggle made during this session does
        // not carry over.
        IsCrosshairMode = _crosshairModeDefault;
        // The pin is cleared last. Turning crosshair mode off already clears it, but turning it on
        // does not.
        SetCenter(null, null);
    }

    private void NotifyPendingSegmentChanged()
    {
        OnPropertyChanged(nameof(PendingSegmentAnchor));
        OnPropertyChanged(nameof(PendingSegmentEnd));
        OnPropertyChanged(nameof(PendingSegmentDisplay));
        OnPropertyChanged(nameof(HasPendingSegment));
    }

    #endregion

    #region Internals

    /// <summary>
    /// Switching tools clears the snapped center and resets all geometry.
    /// </summary>
    partial void OnToolChanged(MeasureTool value)
    {
        // The center is cleared first. Otherwise the pending-segment readout for the new tool
        // would still see a pin from the old one.
        SetCenter(null, null);
        OnPropertyChanged(nameof(IsPathToolActive));
        OnPropertyChanged(nameof(SupportsSnapping));
        OnPropertyChanged(nameof(IsCrosshairActive));
        ResetGeometry();
        Recompute();
    }

    partial void OnIsEngagedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsPathToolActive));
        OnPropertyChanged(nameof(IsCrosshairActive));
    }

    partial void OnUnitsChanged(MeasureUnits value) => Recompute();

    partial void OnIsUnitsPopoverOpenChanged(bool value)
    {
        // Opening or closing the popover always collapses the expanded section.
        ExpandedUnitSection = MeasureUnitSection.None;
    }

    partial void OnIsCrosshairModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsCrosshairActive));
        if (!value)
        {
            // Leaving crosshair mode drops the pinned point, so PendingSegmentEnd falls back to
            // the hover point.
            SetCenter(null, null);
        }
        else
        {
            // Engaging the pin dismisses the tool picker.
            IsToolPickerOpen = false;
        }
    }

    partial void OnCenterSnapLabelChanged(string? value) => OnPropertyChanged(nameof(IsCenterSnapped));

    partial void OnCenterLocationChanged(Point2D? value) => NotifyPendingSegmentChanged();

    partial void OnHoverLocationChanged(Point2D? value) => NotifyPendingSegmentChanged();

    /// <summary>
    /// Clears points, freehand trace, and hover preview — everything except
    /// IsEngaged/IsToolPickerOpen themselves.
    /// Shared by tool-switching, the toolbar Clear button, and EndSession.
    /// </summary>
    private void ResetGeometry()
    {
        _points.Clear();
        _freehand.Clear();
        IsDone = false;
        // Clearing the hover means the preview segment cannot outlive the points it was anchored
        // to.
        SetHover(null, null);
    }

    private void Recompute()
    {
        MeasureResult next = BuildResult();
        // Assigning an equal result doesn't raise Result's change through the
        // setter, so raise it explicitly in that case.
        bool changed = !Equals(next, Result);
        Result = next;
        // Raise the change by hand when the new result equals the old one, because the generated
        // setter stays silent on equal values. Without this, a view bound to Result would not
        // refresh after Undo or Clear, where Empty follows Empty.
        if (!changed)
        {
            OnPropertyChanged(nameof(Result));
        }

        // The live segment preview depends on the committed points as well.
        NotifyPendingSegmentChanged();
    }

    private MeasureResult BuildResult() => Tool switch
    {
        MeasureTool.Distance => BuildDistance(),
        MeasureTool.Circle => BuildCircle(),
        MeasureTool.Polygon => BuildPolygon(),
        MeasureTool.Path => BuildPath(),
        _ => MeasureResult.Empty(Tool),
    };

    private MeasureResult BuildDistance()
    {
        // Fewer than two points give an empty result. Bearing and segment lengths need at least
        // one segment.
        if (_points.Count < 2)
        {
            return MeasureResult.Empty(Tool);
        }

        IReadOnlyList<Point2D> pts = _points.Select(p => p.Location).ToList();
        GeoDistance total = MeasureDistance(pts);

        // The segments are the gaps between consecutive points. For example, 4 points give 3
        // segments.
        List<string> segments = new(pts.Count - 1);
        for (int i = 1; i < pts.Count; i++)
        {
            segments.Add(FormatDistance(MeasureDistance([pts[i - 1], pts[i]])));
        }

        // The bearing is taken from the final segment only, not from the first point to the last.
        QuadrantBearing bearing = QuadrantBearing.FromAzimuth(GeoMath.GetBearing(pts[^2], pts[^1]));
        string bearingText = bearing.Format(Units.Bearing);
        string distanceText = FormatDistance(total);
        return new MeasureResult
        {
            Tool = Tool,
            IsEmpty = false,
            Headline = distanceText,
            HeadlineQuantity = MeasureQuantity.Distance,
            Bearing = bearing,
            BearingDisplay = bearingText,
            Rows =
            [
                new MeasureRow(MeasureQuantity.TotalLength, distanceText),
                new MeasureRow(MeasureQuantity.Segments, segments.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)),
                new MeasureRow(MeasureQuantity.FinalHeading, bearingText),
            ],
            SegmentLengths = segments,
        };
    }

    private MeasureResult BuildCircle()
    {
        if (_points.Count < 2)
        {
            return MeasureResult.Empty(Tool);
        }

        Point2D center = _points[0].Location;
        GeoDistance radius = MeasureDistance([center, _points[1].Location]);
        // Area and circumference come from the measured radius, as a flat circle. For example, r =
        // 10 m gives about 314.16 m² and about 62.83 m.
        double meters = radius.Meters;

        Area area = new(Math.PI * meters * meters);
        GeoDistance circumference = new(2 * Math.PI * meters);
        string radiusText = FormatDistance(radius);

        return new MeasureResult
        {
            Tool = Tool,
            IsEmpty = false,
            Headline = radiusText,
            HeadlineQuantity = MeasureQuantity.Radius,
            Rows =
            [
                new MeasureRow(MeasureQuantity.Radius, radiusText),
                new MeasureRow(MeasureQuantity.Area, FormatArea(area)),
                new MeasureRow(MeasureQuantity.Circumference, FormatDistance(circumference)),
            ],
        };
    }

    private MeasureResult BuildPolygon()
    {
        // At least three vertices are needed to enclose an area. Fewer give an empty result.
        if (_points.Count < 3)
        {
            return MeasureResult.Empty(Tool);
        }

        var coords = _points.Select(p => p.Location).ToList();
        Polygon2D polygon = new(coords);

        Area area = _measurements.GetArea(polygon) ?? new Area(0);
        GeoDistance perimeter = _measurements.GetLength(polygon) ?? new GeoDistance(0);
        string areaText = FormatArea(area);

        return new MeasureResult
        {
            Tool = Tool,
            IsEmpty = false,
            Headline = areaText,
            HeadlineQuantity = MeasureQuantity.Area,
            Rows =
            [
                new MeasureRow(MeasureQuantity.Area, areaText),
                new MeasureRow(MeasureQuantity.Perimeter, FormatDistance(perimeter)),
                new MeasureRow(MeasureQuantity.Vertices, coords.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)),
            ],
        };
    }

    private MeasureResult BuildPath()
    {
        // A trace with one sample has no length, so it reads as empty.
        if (_freehand.Count < 2)
        {
            return MeasureResult.Empty(Tool);
        }

        GeoDistance travelled = MeasureDistance(_freehand);
        string distanceText = FormatDistance(travelled);

        return new MeasureResult
        {
            Tool = Tool,
            IsEmpty = false,
            Headline = distanceText,
            HeadlineQuantity = MeasureQuantity.TracedLength,
            Rows =
            [
                new MeasureRow(MeasureQuantity.TracedLength, distanceText),
                new MeasureRow(MeasureQuantity.Points, _freehand.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)),
            ],
        };
    }

    private GeoDistance MeasureDistance(IReadOnlyList<Point2D> points)
    {
        // Fewer than two points measure as zero rather than building a line.
        if (points.Count < 2)
        {
            return new GeoDistance(0);
        }

        return _measurements.GetLength(new Line2D(points)) ?? new GeoDistance(0);
    }

    private string FormatDistance(GeoDistance distance)
    {
        (UnitPreferenceDistance preference, UnitSystem system) = Units.LengthPreference();
        // An empty string is passed as the last argument, so the display value is formatted with
        // it.
        return distance.GetDistanceDisplayValue(preference, system, string.Empty);
    }

    private string FormatArea(Area area)
    {
        (UnitPreferenceArea preference, UnitSystem system) = Units.AreaPreference();
        return area.GetAreaDisplayValue(preference, system, string.Empty);
    }

    #endregion
}
