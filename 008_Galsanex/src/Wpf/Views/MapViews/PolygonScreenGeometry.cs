/*
 * Draws a polygon geometry from a screen-geometry view model as a MapPolygon, thinning dense rings
 * by zoom level. OnGeometryChanged hands the new geometry to InvalidateLocations on the UI thread,
 * which rebuilds Locations and clears the cached simplification. UpdateData then draws in one of
 * three ways: from Locations, from a simplified copy cached per tolerance, or, while hidden or off
 * the map, by waiting for the next visibility change before redrawing. No hit-test result is given
 * while the map is panning.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using GARRINIX.Geometry; using Galsanex.Data;
using MapControl;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;

public class PolygonScreenGeometry : MapPolygon, IScreenGeometryView
{
    public PolygonScreenGeometry(MapView mapView, ScreenGeometryViewFactory factory)
    {
        MapView = mapView;
        ViewHelper = new IndependentLabelScreenGeometryHelper<PolygonScreenGeometry>(this, factory);
        IsEnabled = false;
    }
    public ScreenGeometryViewHelper<PolygonScreenGeometry> ViewHelper { get; set; }
    public ScreenGeometryViewModel? ViewModel => ViewHelper.ViewModel;

    /// <summary>
    /// Counts the points in the first ring of the view model's geometry, closing point included;
    /// returns 0 with no view model or another geometry type.
    /// </summary>
    public int PointCount {
        get
        {
            return ViewModel switch
            {
                { Geometry: Polygon2D p2d } => p2d.Rings.First().Count,
                { Geometry: Polygon3D p3d } => p3d.Rings.First().Count,
                _ => 0
            };
        }
    }

    public MapControl.Map Map => MapView.Map;
    public MapView MapView { get; }
    public FrameworkElement Self => this;

    public void OnViewModelChanged() { }
    public void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) { }

    public void OnGeometryChanged(IGeometry currentGeometry)
    {
        if (Dispatcher?.CheckAccess() == true) {
            InvalidateLocations(currentGeometry);
            return;
        }
        Dispatcher?.InvokeAsync(() => InvalidateLocations(currentGeometry));
    }

    private void InvalidateLocations(IGeometry currentGeometry)
    {
        // Clearing both the cache and its tolerance makes UpdateData simplify the new ring instead
        // of reusing the old result.
        _simplifiedLocations = null; // the ring changed — re-simplify on the next update
        _simplifiedTolerance = double.NaN;
        var projector = MapView?.Projector;
        switch (currentGeometry)
        {
            case Polygon2D p:
                var ring = p.Rings[0];
                // drop the closing point if the ring is already closed
                var useRing = ring[0] == ring.Last() ? ring.Take(ring.Count - 1) : ring;
                Locations = useRing.Select(p => p.ToLocation(projector)!).ToList();
                break;
            case Polygon3D p3:
                var ring3 = p3.Rings[0];
                // drop the closing point if the ring is already closed
                var useRing3 = ring3[0] == ring3.Last() ? ring3.Take(ring3.Count - 1) : ring3;
                Locations = useRing3.Select(p => ((Point2D)p).ToLocation(projector)!).ToList();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(currentGeometry), $"Unsupported polygon geometry type {currentGeometry}");
        }
    }

    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        if (MapView.IsPanning || !IsVisible) return null;
        return base.HitTestCore(hitTestParameters);
    }

    private double _simplifiedTolerance = double.NaN;

    protected override void UpdateData()
    {
        if (!IsVisible || ParentMap == null)
        {
            // Detaching before attaching keeps a single handler, however many times this runs
            // while hidden.
            IsVisibleChanged -= OnVisibilityChanged;
            IsVisibleChanged += OnVisibilityChanged;
        }
        else if (Data != null &&
                 Locations != null && PointCount > 10
                 && Map.ZoomLevel < 18.4)
        {
            // Only rings of more than 10 points below zoom 18.4 are simplified, and the tolerance
            // shrinks as zoom grows. For example, zoom 15 is above 14.5, so the tolerance is
            // 0.00001 with colinear points removed; zoom 8 keeps 0.001 without removal.
            var removeColinear = false;
            var tolerance = 0.001;
            if (Map.ZoomLevel > 16.5)
            {
                removeColinear = true;
                tolerance = 0.000001;
            }
            else if (Map.ZoomLevel > 14.5)
            {
                removeColinear = true;
                tolerance = 0.00001;
            }
            else if (Map.ZoomLevel > 12)
            {
                tolerance = 0.0001;
            }
            else if (Map.ZoomLevel > 9.5)
            {
                tolerance = 0.0005;
            }
            // The cached result is reused while the zoom stays in the same tolerance band, so
            // redraws within one band skip re-simplifying.
            if (_simplifiedLocations == null || !_simplifiedTolerance.Equals(tolerance)) {
                _simplifiedLocations = SimplifyUtility.Simplify(Locations, tolerance, removeColinear);
                _simplifiedTolerance = tolerance;
            }
            UpdateData(_simplifiedLocations, true);
        }
        else
        {
            base.UpdateData();
        }
    }
    private IList<Location>? _simplifiedLocations;

    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        IsVisibleChanged -= OnVisibilityChanged;
        UpdateData();
    }
}
