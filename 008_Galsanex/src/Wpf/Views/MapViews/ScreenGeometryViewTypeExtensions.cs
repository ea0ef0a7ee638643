/*
 * Sorts a screen geometry view model into the ScreenGeometryViewType bucket that ReplaceIfPossible
 * uses to look up replacements. Point geometry splits into Cluster or Point by view model class.
 */
using GARRINIX.Geometry; using Galsanex.Data;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;

public static class ScreenGeometryViewTypeExtensions
{
    public static ScreenGeometryViewType ToGeometryViewType(this ScreenGeometryViewModel viewModel)
    {
        // A null view model gives a null GeometryType, matches no case, and ends as Unknown.
        switch (viewModel?.GeometryType)
        {
            case GeometryType.Point2D or GeometryType.Point3D:
                return viewModel is ClusterMarkerViewModel
                    ? ScreenGeometryViewType.Cluster
                    : ScreenGeometryViewType.Point;

            case GeometryType.Line2D or GeometryType.Line3D:
                return ScreenGeometryViewType.Line;

            case GeometryType.Polygon2D or GeometryType.Polygon3D:
                return ScreenGeometryViewType.Polygon;
        }

        // A cluster view model whose geometry type is not a point, line or polygon still maps to
        // Cluster.
        return viewModel is ClusterMarkerViewModel
            ? ScreenGeometryViewType.Cluster
            : ScreenGeometryViewType.Unknown;
    }
}
