namespace Galsanex.Wpf.Views.MapViews;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Map.Measuring;

/// <summary>
/// Finds the measurable feature node a measurement tap would land on — the nearest node of the
/// visible geometry that lies within the snap distance of the tap — returning its stored
/// coordinate and a short label.
/// </summary>
public sealed class MeasureSnapper
{
    /// <summary>The capture distance from the tap to the nearest node, in device-independent
    /// pixels.</summary>
    private const double SnapThreshold = 16;

    private readonly MapView _mapView;

    public MeasureSnapper(MapView mapView) => _mapView = mapView ?? throw new ArgumentNullException(nameof(mapView));

    /// <summary>Returns the nearest rendered feature node within the snap distance of the tap, or null when no geometry is in reach.</summary>
    public (GARRINIX.Geometry.Point2D Point, string Name)? SnapPoint(Point tap)
    {
        // Comparing squared distances avoids a square root. The cutoff then shrinks to each closer
        // hit, so the final best is the nearest node within 16 px (256 squared). On an exact tie,
        // the node found first is kept.
        var cutoff = SnapThreshold * SnapThreshold;
        (GARRINIX.Geometry.Point2D Point, string Name)? best = null;
        foreach (var geometry in VisibleGeometry())
        {
            // Each node is projected to the view; the nearest one to the tap wins.
            foreach (var (point, name) in Nodes(geometry))
            {
                // Locations that cannot be projected to the view are skipped rather than treated
                // as distant.
                if (_mapView.Map.LocationToView(point.ToLocation(_mapView.Projector)) is not { } view)
                {
                    continue;
                }

                var distance = (view - tap).LengthSquared;
                if (distance < cutoff)
                {
                    cutoff = distance;
                    best = (point, name);
                }
            }
        }

        return best;
    }

    /// <summary>The visible rendered geometry, cluster aggregates excluded since a cluster carries no measurable node of its own.</summary>
    private IEnumerable<ScreenGeometryViewModel> VisibleGeometry()
    {
        // A missing view model or geometry list yields no candidates, so the tap is never snapped.
        var rendered = _mapView.ViewModel?.ScreenGeometry;
        return rendered is null
            ? []
            : rendered.Where(g => g.IsVisible && g is not ClusterMarkerViewModel);
    }

    /// <summary>A rendered feature's measurable nodes, each carrying the feature's name.</summary>
    private static IEnumerable<(GARRINIX.Geometry.Point2D Point, string Name)> Nodes(ScreenGeometryViewModel geometry) =>
        MeasureGeometry.Nodes(geometry.Geometry, NameOf(geometry));

    /// <summary>The feature's name, else its label, else the generic fallback word.</summary>
    private static string NameOf(ScreenGeometryViewModel geometry) => string.IsNullOrEmpty(geometry.Name)
        ? string.IsNullOrEmpty(geometry.Label) ? Galsanex.Properties.StringResources.MeasureFeatureFallback : geometry.Label
        : geometry.Name;
}
