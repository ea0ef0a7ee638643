namespace Galsanex.Wpf.Views.MapViews;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GARRINIX.Geometry; using Galsanex.Data;
using MapControl;
using Galsanex.Services;
using Galsanex.ViewModel.Map.Measuring;

/// <summary>
/// The <see cref="SmartMap"/>'s measurement layer: while a session is engaged, the vertices it has
/// placed and the lines, shaded faces, and unit tags joining them, all in map coordinates so they
/// pan and zoom with the base layers; the proposed segment from the last placed point to the
/// snapped pointer position, with its own readout; and, once anything is placed, the headline
/// readout beside the measured shape. The chrome floats at a constant screen offset above the
/// lines, and everything here is an unhittable decoration, so a measurement tap always lands on
/// the map.
/// </summary>
public sealed class MeasurementOverlay
{
    /// <summary>The line's dark casing beneath the white core, which keeps it legible over any
    /// basemap.</summary>
    private const double CasingWidth = 6.5;

    private const double CoreWidth = 2.6;

    /// <summary>The true geodesic circle is sampled into a polyline at this bearing step, because
    /// the MapPolyline joins its map points with straight segments.</summary>
    private const int GeodesicRingStepDegrees = 6;

    private readonly SmartMap _map;
    private readonly MeasureSessionViewModel _session;
    private readonly IMapCoordinateProjector? _projector;
    private readonly MapPanel _panel = new();
    private readonly MapPanel _previewPanel = new();

    public MeasurementOverlay(SmartMap map, MeasureSessionViewModel session)
    {
        _map = map ?? throw new ArgumentNullException(nameof(map));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        // Stays null when no container is available; every ToLocation call below then receives
        // null.
        _projector = App.Ioc?.Get<IMapCoordinateProjector>();

        // The drawing and the proposal render in separate panels, so each event redraws only its
        // own panel.
        Panel.SetZIndex(_previewPanel, 1300);
        Panel.SetZIndex(_panel, 1310);
        map.Children.Add(_previewPanel);
        map.Children.Add(_panel);
        session.PropertyChanged += OnSessionPropertyChanged;
        Redraw();
    }

    /// <summary>Detaches the layer from the map and the session.</summary>
    public void Detach()
    {
        // Unsubscribing first stops a session event from redrawing panels that are no longer on
        // the map; the session's handler list would also keep this overlay reachable.
        _session.PropertyChanged -= OnSessionPropertyChanged;
        _map.Children.Remove(_panel);
        _map.Children.Remove(_previewPanel);
        _panel.Children.Clear();
        _previewPanel.Children.Clear();
    }

    private void OnSessionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Pointer and centre moves redraw only the cheap proposal panel; changes to the placed
        // shape, engagement or tool redraw both panels.
        switch (e.PropertyName)
        {
            case nameof(MeasureSessionViewModel.HoverLocation):
            case nameof(MeasureSessionViewModel.CenterLocation):
                RedrawPreview();
                break;
            case nameof(MeasureSessionViewModel.Result):
            case nameof(MeasureSessionViewModel.IsEngaged):
            case nameof(MeasureSessionViewModel.Tool):
                Redraw();
                RedrawPreview();
                break;
        }
    }

    /// <summary>Redraws the drawing panel from the whole stack — once per session event.</summary>
    private void Redraw()
    {
        // The panel is cleared before the engagement check, so disengaging leaves the layer empty.
        _panel.Children.Clear();
        if (!_session.IsEngaged)
        {
            return;
        }

        switch (_session.Tool)
        {
            case MeasureTool.Distance:
                DrawDistance();
                break;
            case MeasureTool.Circle:
                DrawCircle();
                break;
            case MeasureTool.Polygon:
                DrawPolygon();
                break;
            case MeasureTool.Path:
                DrawPath();
                break;
        }
    }

    /// <summary>Redraws the proposal panel: the segment still to come, drawn dashed from the last
    /// placed point to the snapped pointer position with its own readout at its midpoint; then,
    /// unless the crosshair is active, the snap affordance that names what the next tap
    /// joins.</summary>
    private void RedrawPreview()
    {
        _previewPanel.Children.Clear();
        // With no pending end point there is nothing to propose, and the snap affordance is hidden
        // as well.
        if (!_session.IsEngaged || _session.PendingSegmentEnd is not { } end)
        {
            return;
        }

        var crosshairActive = _session.IsCrosshairActive;
        if (_session.PendingSegmentAnchor is { } anchor)
        {
            AddLine(_previewPanel, [anchor, end], dashed: true, opacity: 0.8);

            // The leg's readout is left out while the crosshair is active.
            if (!crosshairActive)
            {
                AddPreviewTag(Midpoint(anchor, end), _session.PendingSegmentDisplay);
            }

            // A circle still to take its radius shows the geodesic ring about its center through
            // the snapped position — the same construction the placed ring uses, faint and dashed.
            if (_session.Tool == MeasureTool.Circle)
            {
                AddPreviewCircle(anchor, end);
            }
        }

        if (!crosshairActive && _session.HoverSnapLabel is { } snapLabel)
        {
            AddSnapAffordance(end, snapLabel);
        }
    }

    /// <summary>Draws the faint geodesic ring a circle's anchored center and the <paramref name="edge"/> make — its radius the center-to-edge distance — as the proposal's dashed shape; an edge that has not yet moved off the center offers no ring.</summary>
    private void AddPreviewCircle(Point2D center, Point2D edge)
    {
        var radius = center.DistanceTo(edge).Meters;
        // A zero radius means the pointer is still on the centre; sampling it would give 61 copies
        // of one point.
        if (radius <= 0)
        {
            return;
        }

        var ring = BuildGeodesicRing(center, radius);
        AddLine(_previewPanel, ring, dashed: true, opacity: 0.8);
    }

    /// <summary>The look-ahead at the snap: an amber snap ring with a point and a label naming the node that the next tap joins, floating above the point and unhittable so it never obstructs a grab.</summary>
    private void AddSnapAffordance(Point2D location, string label)
    {
        // The ring brackets the snapped node.
        var ring = new Ellipse { Width = 26, Height = 26, Stroke = AmberBrush, StrokeThickness = 2, Fill = Brushes.Transparent };
        AddToPreview(ring, location);

        // The point also marks the node itself.
        var point = new Ellipse { Width = 9, Height = 9, Fill = AmberBrush };
        AddToPreview(point, location);

        // The label names what the next tap will join, its tag floating above the point.
        var tag = new Border
        {
            Background = AmberBrush,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 2, 6, 2),
            Child = new TextBlock
            {
                Text = label,
                Foreground = DarkInkBrush,
                FontWeight = FontWeights.SemiBold,
                FontSize = 10.5,
            },
        };
        AddToPreview(tag, location, offsetY: -22);
    }

    /// <summary>Places an unhittable element, centered at a map location, on the proposal panel, optionally shifted vertically in pixels.</summary>
    private void AddToPreview(FrameworkElement element, Point2D location, double offsetY = 0)
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        element.IsHitTestVisible = false;
        if (offsetY != 0)
        {
            element.RenderTransform = new TranslateTransform(0, offsetY);
        }

        MapPanel.SetLocation(element, location.ToLocation(_projector));
        _previewPanel.Children.Add(element);
    }

    /// <summary>Draws a distance measure: the connected legs through the placed points, each leg's length at its midpoint, and the headline with its bearing above the last point.</summary>
    private void DrawDistance()
    {
        var points = PlacedPoints();
        AddVertices(points);
        if (points.Count < 2)
        {
            return;
        }

        AddMeasureLine(points, dashed: true);
        var segmentLengths = _session.Result.SegmentLengths;
        // Both bounds are checked so a result carrying fewer segment lengths than legs tags only
        // the legs it has and never indexes past its list.
        for (var index = 1; index < points.Count && index - 1 < segmentLengths.Count; index++)
        {
            AddTag(Midpoint(points[index - 1], points[index]), segmentLengths[index - 1]);
        }

        AddHeadlineChip(at: points[^1], includeBearing: true);
    }

    /// <summary>Draws a circle measure: the geodesic ring about the first point through the second, the radius drawn solid from the centre to the ring, and the headline above the centre.</summary>
    private void DrawCircle()
    {
        var points = PlacedPoints();
        AddVertices(points);
        if (points.Count < 2)
        {
            return;
        }

        var center = points[0];
        var radius = center.DistanceTo(points[1]).Meters;
        var ring = BuildGeodesicRing(center, radius);
        AddMeasureLine(ring, dashed: true);
        AddMeasureLine([center, points[1]], dashed: false);
        AddHeadlineChip(at: center, includeBearing: false);
    }

    /// <summary>Draws an area measure: the outline through the placed points, closed back to the first once there are three or more, a shaded fill over the face they span, and the headline above the centroid.</summary>
    private void DrawPolygon()
    {
        var points = PlacedPoints();
        AddVertices(points);
        if (points.Count < 2)
        {
            return;
        }

        var hasFace = points.Count >= 3;
        // Repeating the first point closes the outline visually. The fill gets the unclosed list,
        // and its face still spans every placed point.
        var outline = hasFace ? points.Append(points[0]) : points;
        if (hasFace)
        {
            AddFill(points);
        }

        AddMeasureLine(outline.ToList(), dashed: true);
        if (hasFace)
        {
            AddHeadlineChip(Centroid(points), includeBearing: false);
        }
    }

    /// <summary>Draws a traced path: the freehand trail as a polyline, its headline above the trail's end.</summary>
    private void DrawPath()
    {
        var points = _session.FreehandPoints;
        if (points.Count < 2)
        {
            return;
        }

        AddMeasureLine(points, dashed: true);
        AddHeadlineChip(at: points[^1], includeBearing: false);
    }

    /// <summary>The session's points as map locations, in placement order.</summary>
    private IReadOnlyList<Point2D> PlacedPoints() => _session.Points.Select(p => p.Location).ToList();

    /// <summary>Draws a measure line onto the drawing panel, its casing beneath and core above so
    /// the line reads over any basemap; only the circle's radius draws solid.</summary>
    private void AddMeasureLine(IReadOnlyList<Point2D> points, bool dashed) => AddLine(_panel, points, dashed, opacity: 1);

    /// <summary>Draws a measure line onto the supplied panel — the solid casing beneath and the core above, dashed when asked, both at the supplied opacity — so the shared route serves the drawing panel and the preview panel alike.</summary>
    private void AddLine(MapPanel panel, IReadOnlyList<Point2D> points, bool dashed, double opacity)
    {
        if (points.Count < 2)
        {
            return;
        }

        var locations = points.Select(p => p.ToLocation(_projector)).ToList();
        // The casing is added before the core, so the wider dark stroke renders beneath the white
        // one.
        panel.Children.Add(new MapPolyline
        {
            Locations = locations,
            Stroke = CasingBrush,
            StrokeThickness = CasingWidth,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Opacity = opacity,
            IsHitTestVisible = false,
        });
        var corePolyline = new MapPolyline
        {
            Locations = locations,
            Stroke = CoreBrush,
            StrokeThickness = CoreWidth,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Opacity = opacity,
            IsHitTestVisible = false,
        };
        if (dashed)
        {
            // WPF dash lengths are multiples of the stroke thickness, so at 2.6 wide this is a
            // dash of about 7 px and a gap of about 5 px.
            corePolyline.StrokeDashArray = [2.7, 1.9];
        }

        panel.Children.Add(corePolyline);
    }

    /// <summary>Shades a measured polygon's face in translucent amber under the outline.</summary>
    private void AddFill(IReadOnlyList<Point2D> points) => _panel.Children.Add(new MapPolygon
    {
        Locations = points.Select(p => p.ToLocation(_projector)).ToList(),
        Fill = SelectFillBrush,
        Stroke = null,
        IsHitTestVisible = false,
    });

    /// <summary>Marks each placed point with a haloed amber pip so the point reads over a satellite basemap.</summary>
    private void AddVertices(IReadOnlyList<Point2D> points)
    {
        foreach (var point in points)
        {
            var halo = new Ellipse { Width = 16, Height = 16, Fill = HaloBrush, IsHitTestVisible = false };
            AddCenteredElement(halo, point);

            var pip = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = AmberBrush,
                Stroke = CoreBrush,
                StrokeThickness = 1.6,
                IsHitTestVisible = false,
            };
            AddCenteredElement(pip, point);
        }
    }

    /// <summary>Places an element on the drawing panel at a map location, centered on it horizontally and vertically.</summary>
    private void AddCenteredElement(FrameworkElement element, Point2D location)
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        MapPanel.SetLocation(element, location.ToLocation(_projector));
        _panel.Children.Add(element);
    }

    /// <summary>Adds the accent headline readout above a map point, with an optional bearing sublabel for distance measures.</summary>
    private void AddHeadlineChip(Point2D at, bool includeBearing)
    {
        var result = _session.Result;
        if (result.IsEmpty)
        {
            return;
        }

        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = result.Headline,
            Foreground = AmberBrush,
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (includeBearing && !string.IsNullOrEmpty(result.BearingDisplay))
        {
            content.Children.Add(new TextBlock
            {
                Text = result.BearingDisplay,
                Foreground = ChipSubBrush,
                FontWeight = FontWeights.SemiBold,
                FontSize = 10.5,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        AddFloatingElement(BuildChip(content), at);
    }

    /// <summary>Adds a dark unit tag at a leg's midpoint, unhittable so a tap through it falls to the map.</summary>
    private void AddTag(Point2D at, string text) => AddCenteredElement(BuildTag(text), at);

    /// <summary>Adds the proposed leg's length as the same dark unit tag the placed legs carry; nothing is drawn while the text is empty.</summary>
    private void AddPreviewTag(Point2D at, string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            AddToPreview(BuildTag(text), at);
        }
    }

    /// <summary>The dark unit tag with its white numerals, the shared read for placed and proposed legs alike.</summary>
    private static Border BuildTag(string text) => new()
    {
        Background = ChipBrush,
        CornerRadius = new CornerRadius(5),
        Padding = new Thickness(6, 2, 6, 2),
        IsHitTestVisible = false,
        Child = new TextBlock
        {
            Text = text,
            Foreground = CoreBrush,
            FontWeight = FontWeights.SemiBold,
            FontSize = 10.5,
        },
    };

    /// <summary>Floats an element above a map location, lifted clear of the measurement point so it reads as a label rather than part of the line.</summary>
    private void AddFloatingElement(FrameworkElement element, Point2D location)
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        // This lifts the chip 26 px above the point on screen at every zoom level, so it clears
        // the 16 px halo.
        element.RenderTransform = new TranslateTransform(0, -26);
        MapPanel.SetLocation(element, location.ToLocation(_projector));
        _panel.Children.Add(element);
    }

    /// <summary>The shared dark chip, marginally translucent so the measured ground reads through.</summary>
    private static Border BuildChip(UIElement content) => new()
    {
        Background = ChipBrush,
        CornerRadius = new CornerRadius(7),
        Padding = new Thickness(9, 4, 9, 4),
        Child = content,
        IsHitTestVisible = false,
    };

    /// <summary>Samples the true geodesic circle of a radius about a center into polyline vertices, one at every bearing step, each solved by the library's geodetic direct solution.</summary>
    private static List<Point2D> BuildGeodesicRing(Point2D center, double radiusMeters)
    {
        var ring = new List<Point2D>();
        // The inclusive bound adds bearing 360, which repeats bearing 0 and closes the ring. At a
        // 6° step that makes 61 vertices.
        for (int bearing = 0; bearing <= 360; bearing += GeodesicRingStepDegrees)
        {
            ring.Add(GeoMath.GetDestinationCoordinateGeodetic(center, bearing, radiusMeters));
        }

        return ring;
    }

    /// <summary>
    /// This is a plain average of coordinates, not a geodesic midpoint. For example, (10, 20) and
    /// (14, 26) give (12, 23). That is close enough to place a label on a short leg.
    /// </summary>
    private static Point2D Midpoint(Point2D a, Point2D b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    /// <summary>
    /// This is the mean of the vertices, not the area centroid, so clustered vertices pull the chip
    /// toward them. It only positions the headline.
    /// </summary>
    private static Point2D Centroid(IReadOnlyList<Point2D> points) => new(
        points.Average(p => p.X),
        points.Average(p => p.Y));

    private static Brush Frozen(Color color)
    {
        // Freezing makes the static brushes immutable, so every element can share one instance
        // without change tracking.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    // Dark casing under a white core keeps the lines legible over any basemap; amber marks the
    // session's points, readouts and fill.
    private static readonly Brush CasingBrush = Frozen(Color.FromArgb(128, 18, 20, 24));
    private static readonly Brush CoreBrush = Frozen(Colors.White);
    private static readonly Brush AmberBrush = Frozen(Color.FromRgb(255, 204, 51));
    private static readonly Brush HaloBrush = Frozen(Color.FromArgb(115, 18, 20, 24));
    private static readonly Brush ChipBrush = Frozen(Color.FromArgb(219, 20, 22, 26));
    private static readonly Brush ChipSubBrush = Frozen(Color.FromArgb(179, 255, 255, 255));
    private static readonly Brush SelectFillBrush = Frozen(Color.FromArgb(46, 255, 204, 51));
    private static readonly Brush DarkInkBrush = Frozen(Color.FromRgb(26, 28, 32));
}
