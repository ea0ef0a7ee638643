using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GARRINIX.Geometry; using Galsanex.Data;
using MapControl;
using Galsanex.Services;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;

public class LineScreenGeometry : MapPolyline, IScreenGeometryView
{
    private static Pen _largePen;
    private double _simplifiedTolerance = double.NaN;
    private PathGeometry _hitTestPath;
    private Rect _lastRender;
    private List<Location> _simplifiedLocations;

    // Cached geographic bounds of the line, in lat/lon.
    // Used to fast-accept/reject viewport probes without per-segment projection.
    private double _boundsMinLat;
    private double _boundsMaxLat;
    private double _boundsMinLon;
    private double _boundsMaxLon;
    private bool _hasBounds;

    public LineScreenGeometry(MapView mapView, ScreenGeometryViewFactory factory)
    {
        MapView = mapView;
        Loaded += OnLoad;
        ViewHelper = new IndependentLabelScreenGeometryHelper<LineScreenGeometry>(this, factory);
        IsEnabled = false;
    }

    public MapControl.Map Map => MapView.Map;

    public int PointCount
    {
        get
        {
            var geometry = ViewModel?.Geometry;
            if (geometry is Line2D line2d)
            {
                return line2d.Points.Count;
            }

            if (geometry is Line3D line3d)
            {
                return line3d.Points.Length;
            }

            return 0;
        }
    }

    public ScreenGeometryViewHelper<LineScreenGeometry> ViewHelper { get; }
    public ScreenGeometryViewModel ViewModel => ViewHelper.ViewModel;

    public FrameworkElement Self => this;
    public MapView MapView { get; }

    public void OnViewModelChanged()
    {
    }

    public void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
    }

    public void OnGeometryChanged(IGeometry currentGeometry)
    {
        // Geometry changes may arrive from another thread; Locations is a dependency property and
        // must be set on the UI thread.
        if (Dispatcher?.CheckAccess() != true)
        {
            Dispatcher?.InvokeAsync(() => InvalidateLocations(currentGeometry));
        }
        else
        {
            InvalidateLocations(currentGeometry);
        }
    }

    protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
    {
        // No hits while panning, while hidden, or when the view model asks to be left out of hit
        // tests.
        if (MapView.IsPanning || !IsVisible || ViewModel?.ExcludeFromExtentAndHitTest == true)
        {
            return null;
        }

        // A direct hit on the drawn stroke wins; the widened test below only widens the target for
        // near misses.
        var result = base.HitTestCore(hitTestParameters);
        if (result != null)
        {
            return result;
        }

        var bounds = RenderedGeometry.Bounds;
        if (!bounds.IsEmpty)
        {
            // Inflating by 10 keeps clicks just beside the stroke inside the bounds, so the
            // widened-pen test below still gets a chance to run.
            bounds.Inflate(10, 10);
        }

        if (!bounds.Contains(hitTestParameters.HitPoint))
        {
            return null;
        }

        // The widened path is rebuilt only when the inflated render bounds change, since widening
        // a long geometry is costly; a pan or zoom that moves the bounds rebuilds it.
        if (_hitTestPath == null || _lastRender != bounds)
        {
            _lastRender = bounds;
            // The pen is static and created in OnLoad from the first instance's Stroke, with width
            // 16, so every line shares the same click tolerance of about 8 pixels on each side.
            _hitTestPath = RenderedGeometry.GetWidenedPathGeometry(_largePen);
        }

        if (_hitTestPath.StrokeContains(_largePen, hitTestParameters.HitPoint))
        {
            return new PointHitTestResult(this, hitTestParameters.HitPoint);
        }

        return null;
    }

    /// <summary>
    /// This method is called whenever the Map changes and for the first draw. 
    /// This allows us to manipulate the locations in ways appropriate for the zoom level.
    /// </summary>
    protected override void UpdateData()
    {
        if (!IsVisible || ParentMap == null)
        {
            // Removing first keeps the handler attached only once, however many times an update
            // arrives while hidden; OnVisibilityChanged detaches it again after one call.
            IsVisibleChanged -= OnVisibilityChanged;
            IsVisibleChanged += OnVisibilityChanged;
            return;
        }

        // An off-screen line still goes through the base update so the drawn data stays
        // consistent, but it skips simplification and clipping.
        if (Data == null || Locations == null || IsEntirelyOffViewport())
        {
            base.UpdateData();
            return;
        }

        // Long lines below zoom 18.5 are simplified instead of clipped; a coarser tolerance is
        // used the further out the map is zoomed. For example, zoom 13 gives 1e-4, and zoom 9
        // keeps the default 0.001.
        if (PointCount > 10 && Map.ZoomLevel < 18.5)
        {
            var preserveHoles = false;
            var tolerance = 0.001;
            if (Map.ZoomLevel > 16.5)
            {
                preserveHoles = true;
                tolerance = 1e-06;
            }
            else if (Map.ZoomLevel > 14.5)
            {
                preserveHoles = true;
                tolerance = 1e-05;
            }
            else if (Map.ZoomLevel > 12.0)
            {
                tolerance = 1e-4;
            }
            else if (Map.ZoomLevel > 9.5)
            {
                tolerance = 5e-4;
            }

            // The simplified list is reused while the zoom stays in the same band.
            // InvalidateLocations resets it to null and the tolerance to NaN, and since NaN never
            // equals a tolerance, the list is rebuilt.
            if (_simplifiedLocations == null || !_simplifiedTolerance.Equals(tolerance))
            {
                _simplifiedLocations = SimplifyUtility.Simplify(Locations, tolerance, preserveHoles);
                _simplifiedTolerance = tolerance;
            }

            UpdateData(_simplifiedLocations, false);

            return;
        }

        if (ParentMap == null || Locations == null)
        {
            return;
        }

        // Clip to just the vertices that are near or inside the viewport before drawing. This is a large win for lines whose extent far exceeds the screen.
        var projectedLocations = VisibleVertexRange(96);
        // Reached when VisibleVertexRange returns null: the whole line is in range, nothing
        // reaches the view, or the map is absent. NaN vertices are still dropped so the renderer
        // never sees them.
        projectedLocations ??= Locations.Where(x => !double.IsNaN(x.Latitude) && !double.IsNaN(x.Longitude)).ToList();

        UpdateData(projectedLocations, false);
    }

    private void InvalidateLocations(IGeometry currentGeometry)
    {
        _simplifiedLocations = null;
        _simplifiedTolerance = double.NaN;
        _hasBounds = false;

        var projector = MapView?.Projector;
        switch (currentGeometry)
        {
            case Line2D line2d:
                // Vertices are converted through the map view's projector; a missing projector is
                // passed on as null.
                Locations = line2d.Points.Select(p => p.ToLocation(projector)).ToList();
                break;
            case Line3D line3d:
                Locations = line3d.Points.Select(p => ((Point2D)p).ToLocation(projector)).ToList();
                break;
            case null:
                Locations = [];
                break;
            default:
                // Only Line2D and Line3D are drawn; null clears the line to an empty list.
                throw new ArgumentOutOfRangeException(nameof(currentGeometry), $"Unsupported line geometry type {currentGeometry}");
        }

        ComputeBounds();
    }

    private void ComputeBounds()
    {
        _hasBounds = false;
        if (Locations == null)
        {
            return;
        }

        // Starting from the opposite extremes means a list that is empty or all NaN leaves minLat
        // above maxLat, which the check below treats as having no bounds.
        var minLat = double.MaxValue;
        var maxLat = double.MinValue;
        var minLon = double.MaxValue;
        var maxLon = double.MinValue;
        foreach (var location in Locations)
        {
            if (double.IsNaN(location.Latitude) || double.IsNaN(location.Longitude))
            {
                continue;
            }

            if (location.Latitude < minLat)
            {
                minLat = location.Latitude;
            }

            if (location.Latitude > maxLat)
            {
                maxLat = location.Latitude;
            }

            if (location.Longitude < minLon)
            {
                minLon = location.Longitude;
            }

            if (location.Longitude > maxLon)
            {
                maxLon = location.Longitude;
            }
        }

        if (minLat > maxLat)
        {
            return;
        }

        _boundsMinLat = minLat;
        _boundsMaxLat = maxLat;
        _boundsMinLon = minLon;
        _boundsMaxLon = maxLon;
        _hasBounds = true;
    }

    /// <summary>
    /// Probe the cached geographic bounds against the viewport. Returns true when the entire
    /// line lies outside the viewport with no segment crossing through it, in which case the
    /// caller should skip work. On any failure to project, returns false and lets the existing
    /// code path run.
    /// </summary>
    private bool IsEntirelyOffViewport()
    {
        if (!_hasBounds || Map == null)
        {
            return false;
        }

        // A 32-pixel margin counts a line just past the edge as visible, so its stroke width and
        // caps are not dropped at the border.
        const double margin = 32;
        var xMin = -margin;
        var yMin = -margin;
        var xMax = Map.RenderSize.Width + margin;
        var yMax = Map.RenderSize.Height + margin;

        // Project all four corners of the bounding box. Axis-aligned projection (Web Mercator or similar) is monotonic in both axes, so the
        // corner extrema cover every vertex inside the box.
        var screenMinX = double.MaxValue;
        var screenMaxX = double.MinValue;
        var screenMinY = double.MaxValue;
        var screenMaxY = double.MinValue;
        var corners = new[]
        {
            new Location(_boundsMinLat, _boundsMinLon),
            new Location(_boundsMinLat, _boundsMaxLon),
            new Location(_boundsMaxLat, _boundsMinLon),
            new Location(_boundsMaxLat, _boundsMaxLon)
        };

        foreach (var corner in corners)
        {
            // If any corner cannot be projected, the result is inconclusive and the line is drawn
            // normally.
            if (!TryProjectToView(corner, out var view))
            {
                return false;
            }

            if (view.X < screenMinX)
            {
                screenMinX = view.X;
            }

            if (view.X > screenMaxX)
            {
                screenMaxX = view.X;
            }

            if (view.Y < screenMinY)
            {
                screenMinY = view.Y;
            }

            if (view.Y > screenMaxY)
            {
                screenMaxY = view.Y;
            }
        }

        // Completely outside the expanded viewport on at least one axis
        if (screenMaxX < xMin || screenMinX > xMax || screenMaxY < yMin || screenMinY > yMax)
        {
            return true;
        }

        // Bounding boxes overlap the viewport. Confirm that no segment actually crosses it before bailing out.
        return !AnySegmentIntersectsViewport(xMin, yMin, xMax, yMax);
    }

    /// <summary>
    /// Project a lat/lon location to view-space coordinates. Returns false on failure (for example, a Mercator projector outside its valid lat range).
    /// </summary>
    private bool TryProjectToView(Location location, out Point view)
    {
        var mapPoint = Map.MapProjection.LocationToMap(location);
        if (!mapPoint.HasValue)
        {
            view = default;
            return false;
        }

        view = Map.ViewTransform.MapToView(mapPoint.Value);
        return true;
    }

    /// <summary>
    /// Walk vertices in sequence and test each segment against the viewport rectangle. Vertices are
    /// projected one at a time, so a vertex that cannot be projected only skips its own beginning and end segments.
    /// </summary>
    private bool AnySegmentIntersectsViewport(double xMin, double yMin, double xMax, double yMax)
    {
        var hasPrev = false;
        Point prev = default;
        foreach (var location in Locations)
        {
            if (double.IsNaN(location.Latitude) || double.IsNaN(location.Longitude) || !TryProjectToView(location, out var curr))
            {
                // Cannot project; treat as inconclusive. Reset the chain.
                hasPrev = false;
                continue;
            }

            // Quick accept: a vertex inside the expanded viewport means the line is visible.
            if (curr.X >= xMin && curr.X <= xMax && curr.Y >= yMin && curr.Y <= yMax)
            {
                return true;
            }

            if (hasPrev && SegmentIntersectsRect(prev, curr, xMin, yMin, xMax, yMax))
            {
                return true;
            }

            prev = curr;
            hasPrev = true;
        }

        return false;
    }

    /// <summary>
    /// True when the segment (a, b) crosses the axis-aligned rectangle defined by (xMin, yMin, xMax, yMax). Cohen-Sutherland region clipping.
    /// </summary>
    private static bool SegmentIntersectsRect(Point a, Point b, double xMin, double yMin, double xMax, double yMax)
    {
        int Outcode(double x, double y)
        {
            var code = 0;
            if (x < xMin)
            {
                code |= 1;
            }
            else if (x > xMax)
            {
                code |= 2;
            }

            if (y < yMin)
            {
                code |= 4;
            }
            else if (y > yMax)
            {
                code |= 8;
            }

            return code;
        }

        double x0 = a.X, y0 = a.Y, x1 = b.X, y1 = b.Y;
        var code0 = Outcode(x0, y0);
        var code1 = Outcode(x1, y1);

        while (true)
        {
            // Both ends inside means the segment is inside; a shared outside bit means both ends
            // lie beyond the same edge.
            if ((code0 | code1) == 0)
            {
                return true;
            }

            if ((code0 & code1) != 0)
            {
                return false;
            }

            // Use a non-zero code to drive the clip step
            var outCode = code0 != 0 ? code0 : code1;
            double x, y;
            if ((outCode & 8) != 0)
            {
                // y1 cannot equal y0 here: an outside bit for y on only one end means the two y
                // values differ, so this division is never by zero.
                x = x0 + (x1 - x0) * (yMax - y0) / (y1 - y0);
                y = yMax;
            }
            else if ((outCode & 4) != 0)
            {
                x = x0 + (x1 - x0) * (yMin - y0) / (y1 - y0);
                y = yMin;
            }
            else if ((outCode & 2) != 0)
            {
                y = y0 + (y1 - y0) * (xMax - x0) / (x1 - x0);
                x = xMax;
            }
            else
            {
                y = y0 + (y1 - y0) * (xMin - x0) / (x1 - x0);
                x = xMin;
            }

            if (outCode == code0)
            {
                x0 = x;
                y0 = y;
                code0 = Outcode(x0, y0);
            }
            else
            {
                x1 = x;
                y1 = y;
                code1 = Outcode(x1, y1);
            }
        }
    }

    /// <summary>
    /// Walk the polyline and return only the vertices whose view-space position is near the visible viewport.
    ///
    /// This is a clipper, not a probe. For each pair of consecutive vertices we test the segment against the expanded viewport rectangle and include both vertices when they
    /// intersect. That correctly handles lines whose shape crosses the viewport between two vertices that are both off-screen.
    ///
    /// Projection failures are tolerated segment-locally rather than across the whole line because some lines (imported geometry with a corrupt vertex) route off world or
    /// back to a duplicate vertex. A projection failure on a single vertex should not invalidate the entire line, only the two segments that touch it.
    ///
    /// Returns null when every vertex survives or when nothing reaches the viewport, so the caller can fall back to the unmodified collection.
    /// </summary>
    private List<Location> VisibleVertexRange(double margin)
    {
        var all = Locations as IList<Location> ?? Locations?.ToList();
        if (all == null || all.Count == 0 || Map == null)
        {
            return null;
        }

        var total = all.Count;
        var viewX0 = -margin;
        var viewY0 = -margin;
        var viewX1 = Map.RenderSize.Width + margin;
        var viewY1 = Map.RenderSize.Height + margin;

        // Mark every vertex that participates in a segment intersecting the expanded viewport, plus the immediate predecessor (so a single in-view endpoint pulls forward
        // the vertex just outside the bounds, which gives the renderer the last hop off-screen rather than a chop at the edge).
        var rangeStart = int.MaxValue;
        var rangeEnd = -1;
        var havePrev = false;
        var prev = new Point();
        var prevIdx = -1;

        for (var i = 0; i < total; i++)
        {
            var location = all[i];
            if (double.IsNaN(location.Latitude) || double.IsNaN(location.Longitude) || !TryProjectToView(location, out var curr))
            {
                // Breaking the chain keeps a segment from being formed across a vertex that could
                // not be projected, so only the two segments touching it are lost.
                havePrev = false;
                continue;
            }

            if (curr.X >= viewX0 && curr.X <= viewX1 && curr.Y >= viewY0 && curr.Y <= viewY1)
            {
                if (i < rangeStart) rangeStart = i;
                if (i > rangeEnd) rangeEnd = i;
            }

            if (havePrev && SegmentIntersectsRect(prev, curr, viewX0, viewY0, viewX1, viewY1))
            {
                // Only the start moves back to the predecessor; the current index already extends
                // the end, so a crossing segment keeps both of its endpoints.
                if (prevIdx < rangeStart) rangeStart = prevIdx;
                if (i > rangeEnd) rangeEnd = i;
            }

            prev = curr;
            prevIdx = i;
            havePrev = true;
        }

        if (rangeEnd < 0)
        {
            // No segment or vertex crossed the viewport.
            return null;
        }

        // The whole line is already in the visible range, so the caller's clip would be a no-op except for the list allocation. Skip it.
        if (rangeStart == 0 && rangeEnd == total - 1)
        {
            return null;
        }

        // Skip vertices without valid coordinates.
        var result = new List<Location>(rangeEnd - rangeStart + 1);
        // The range can still hold NaN vertices that sat between kept ones; they are dropped here,
        // so the result may be shorter than its preallocated capacity.
        for (var i = rangeStart; i <= rangeEnd; i++)
        {
            var location = all[i];
            if (double.IsNaN(location.Latitude) || double.IsNaN(location.Longitude))
            {
                continue;
            }

            result.Add(location);
        }

        return result;
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        // The shared pen is created only once; lines loaded later never change its brush or width.
        _largePen ??= new Pen(Stroke, 16);
    }

    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        IsVisibleChanged -= OnVisibilityChanged;
        UpdateData();
    }
}
