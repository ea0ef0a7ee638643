/*
 * Selects map geometries with an axis-aligned rectangle given by its bottom-left and top-right
 * corners. IsWithin reports a geometry as selected when its own bottom-left or top-right corner
 * lies strictly inside that rectangle, and the top-right corner is fetched only when the
 * bottom-left one misses.
 */
using GARRINIX.Geometry; using Galsanex.Data;

namespace Galsanex.ViewModel.Map.GeometrySelectionTools
{
    public class MapRectangleGeometrySelection : IMapGeometrySelection
    {
        private readonly Point2D _bottomLeft;
        private readonly Point2D _topRight;

        public MapRectangleGeometrySelection(Point2D bottomLeft, Point2D topRight)
        {
            _bottomLeft = bottomLeft;
            _topRight = topRight;
        }

        public MapRectangleGeometrySelection(double left, double top, double right, double bottom)
        {
            _bottomLeft = new Point2D(left, bottom);
            _topRight = new Point2D(right, top);
        }

        public bool IsWithin(ScreenGeometryViewModel geometry)
        {
            Point2D bl = geometry.GetBottomLeft();
            if(IsWithin(bl))
            {
                return true;
            }

            Point2D tr = geometry.GetTopRight();
            if (IsWithin(tr))
            {
                return true;
            }

            return false;
        }

        private bool IsWithin(Point2D target)
        {
            // Comparisons are strict, so a corner exactly on an edge counts as outside: with
            // corners (0,0) and (10,10), the point (10,5) fails.
            return target.X > _bottomLeft.X && target.Y > _bottomLeft.Y && target.X < _topRight.X && target.Y < _topRight.Y;
        }
    }
}
