using System.Windows;
using System.Windows.Controls;
using GARRINIX.Geometry; using Galsanex.Data;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;

/// <summary>
/// Builds and recycles map elements per geometry family, keeping one queue per element type so a
/// recycled element is only reused for its own kind.
/// </summary>
public class ScreenGeometryViewFactory(MapView mapView)
{
    private readonly MapView _mapView = mapView;

    /// <summary>
    ///     Create a new MapItem for the given view model or if there is a matching
    ///     element in the <see cref="_lineRecycleBin" /> or <see cref="_pointRecycleBin" /> use that.
    ///     This supports Map element recycling for smooth performance.
    /// </summary>
    /// <param name="viewModel"></param>
    /// <returns></returns>
    public FrameworkElement GetScreenGeometryView(ScreenGeometryViewModel viewModel)
    {
        switch (viewModel.GeometryType)
        {
            // Cluster markers are points too, but they have their own element type and bin, so
            // they must be checked before the plain point path.
            case GeometryType.Point2D or GeometryType.Point3D:
                if (viewModel is ClusterMarkerViewModel)
                {
                    return TryGetFromCache(_clusterRecycleBin, viewModel)
                        ?? CreateScreenGeometryView(viewModel);
                }
                else
                {
                    return TryGetFromCache(_pointRecycleBin, viewModel)
                        ?? CreateScreenGeometryView(viewModel);
                }

            case GeometryType.Line2D or GeometryType.Line3D:
                return TryGetFromCache(_lineRecycleBin, viewModel)
                    ?? CreateScreenGeometryView(viewModel);

            case GeometryType.Polygon2D or GeometryType.Polygon3D:
                return TryGetFromCache(_polygonRecycleBin, viewModel)
                    ?? CreateScreenGeometryView(viewModel);

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    ///     Add elements to be reused later.  A reused element is faster than creating
    ///     a new one from scratch.  This is particularly true on complex geometries.
    /// </summary>
    /// <param name="element"></param>
    public void AddToRecycleBin(FrameworkElement element)
    {
        // An element still in a panel would get a second parent if reused, so the caller must
        // remove it from the map first.
        if (element.Parent != null)
        {
            throw new InvalidOperationException("Cannot add a loaded UI element to the recycle bin");
        }
        switch (element)
        {
            case PointScreenGeometry pm:
                _pointRecycleBin.Enqueue(new(pm));
                TrimCache(_pointRecycleBin);
                break;
            case LineScreenGeometry lm:
                _lineRecycleBin.Enqueue(new(lm));
                TrimCache(_lineRecycleBin);
                break;
            case PolygonScreenGeometry pm:
                _polygonRecycleBin.Enqueue(new(pm));
                TrimCache(_polygonRecycleBin);
                break;
            case ClusterMarkerView pm:
                _clusterRecycleBin.Enqueue(new(pm));
                TrimCache(_clusterRecycleBin);
                break;
        }

        // ðŸš¨ðŸš¨ðŸš¨
        // Whatever is added to the recycle bin should not reference anything else,
        // so that it can be garbage collected when the window is closed
        element.DataContext = null;
        element.Tag = null;
        element.ContextMenu = null;
    }

    /// <summary>
    /// Drops only one oldest entry per call; since every add is followed by a trim, the queue grows
    /// by at most one past the limit. With a limit of 50 the floor of 100 still applies, so up to
    /// 101 entries are kept.
    /// </summary>
    private static void TrimCache<T>(Queue<WeakReference<T>> recycleBin) where T : FrameworkElement
    {
        // Trim removed the oldest item from the queue, long as the queue is larger
        // than the map limit. There is no point in having a bigger cache than
        // maximum number of view models.
        if (recycleBin.Count > SearchableMapViewModel.MapGeometryLimit
            && recycleBin.Count > 100)
        {
            recycleBin.Dequeue();
        }
    }

    /// <summary>
    /// Entries are weak references, so collected elements and ones that regained a parent are
    /// dequeued and discarded until a usable one appears. An empty queue yields null and the caller
    /// creates a new element.
    /// </summary>
    private static FrameworkElement? TryGetFromCache<T>(Queue<WeakReference<T>> recycleBin,
        ScreenGeometryViewModel viewModel) where T : FrameworkElement
    {
        while (recycleBin.Count > 0)
        {
            WeakReference<T> recycledPoint = recycleBin.Dequeue();

            if (recycledPoint.TryGetTarget(out T? pointView)
                && pointView.Parent == null)
            {
                pointView.DataContext = viewModel;
                return pointView;
            }
        }
        return null;
    }

    protected FrameworkElement CreateScreenGeometryView(ScreenGeometryViewModel viewModel)
    {
        // Cluster view models report a point geometry type, so they are caught first or they would
        // get a plain point element.
        if (viewModel is ClusterMarkerViewModel)
        {
            return new ClusterMarkerView(_mapView)
            {
                DataContext = viewModel
            };
        }

        FrameworkElement geometryView;
        switch (viewModel.GeometryType)
        {
            case GeometryType.Point2D or GeometryType.Point3D:

                geometryView = new PointScreenGeometry(_mapView)
                {
                    DataContext = viewModel
                };
                break;

            case GeometryType.Line2D or GeometryType.Line3D:
                geometryView = new LineScreenGeometry(_mapView, this)
                {
                    DataContext = viewModel
                };
                break;
            case GeometryType.Polygon2D or GeometryType.Polygon3D:

                geometryView = new PolygonScreenGeometry(_mapView, this)
                {
                    DataContext = viewModel
                };
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return geometryView;
    }

    /// <summary>
    ///     When adding new data, replace an existing element rather than doing a remove on the map
    ///     and then an add.
    ///     This has a big performance advantage
    /// </summary>
    public bool ReplaceIfPossible(FrameworkElement itemToRemove,
        Dictionary<ScreenGeometryViewType, List<ScreenGeometryViewModel>> newGeometry)
    {
        if (newGeometry == null)
        {
            return false;
        }
        List<ScreenGeometryViewModel>? items = null;
        switch (itemToRemove)
        {
            case PointScreenGeometry:
                if (newGeometry.ContainsKey(ScreenGeometryViewType.Point))
                {
                    items = newGeometry[ScreenGeometryViewType.Point];
                }
                break;
            case LineScreenGeometry:
                if (newGeometry.ContainsKey(ScreenGeometryViewType.Line))
                {
                    items = newGeometry[ScreenGeometryViewType.Line];
                }
                break;
            case PolygonScreenGeometry:
                if (newGeometry.ContainsKey(ScreenGeometryViewType.Polygon))
                {
                    items = newGeometry[ScreenGeometryViewType.Polygon];
                }
                break;
            case ClusterMarkerView:
                if (newGeometry.ContainsKey(ScreenGeometryViewType.Cluster))
                {
                    items = newGeometry[ScreenGeometryViewType.Cluster];
                }
                break;
        }
        ScreenGeometryViewModel? viewModel = items?.FirstOrDefault();
        if (viewModel != null)
        {
            itemToRemove.DataContext = viewModel;
            items!.Remove(viewModel);
            return true;
        }
        return false;
    }

    // ðŸš¨ ðŸš¨ ðŸš¨
    // Do not simple items to be recycled that reference the map view!
    // ðŸš¨ ðŸš¨ ðŸš¨

    private readonly Queue<WeakReference<LineScreenGeometry>> _lineRecycleBin = new();
    private readonly Queue<WeakReference<PointScreenGeometry>> _pointRecycleBin = new();
    private readonly Queue<WeakReference<ClusterMarkerView>> _clusterRecycleBin = new();
    private readonly Queue<WeakReference<PolygonScreenGeometry>> _polygonRecycleBin = new();
}
