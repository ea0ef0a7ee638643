/*
 * Screen-rectangle tests. A point is within only when strictly inside both corners, so points on
 * an edge are excluded. A geometry counts as within when either its bottom-left or its top-right
 * corner is inside.
 */
using GARRINIX.Geometry;

namespace Galsanex.ViewModel.Map;

public static class MapExtensions
{
    public static bool IsWithin(this ScreenGeometryViewModel geometry, Point2D bottomLeft, Point2D topRight)
    {
        var g1 = geometry.GetBottomLeft();
        if (g1.IsWithin(bottomLeft, topRight))
            return true;

        var g2 = geometry.GetTopRight();
        if (g2.IsWithin(bottomLeft, topRight))
            return true;

        return false;
    }

    public static bool IsWithin(this Point2D target, Point2D bottomLeft, Point2D topRight)
    {
        return target.X > bottomLeft.X && target.Y > bottomLeft.Y 
            && target.X < topRight.X && target.Y < topRight.Y;
    }
}
