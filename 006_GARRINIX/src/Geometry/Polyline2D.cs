/*
 * Copies the given points into its own list, reports its type as Line2D, writes WKB through the
 * factory's line routine and throws NotSupportedException for WKT.
 */
using System.Collections.Generic;

namespace GARRINIX.Geometry
{
    public class Polyline2D : IGeometry
    {
        public Polyline2D(IEnumerable<Point2D> points)
        {
            Points = new List<Point2D>(points);
        }

        public IList<Point2D> Points { get; }

        public virtual GeometryType GeometryType => GeometryType.Line2D;

        public virtual string ToWKt()
        {
            throw new System.NotSupportedException();
        }

        public virtual byte[] ToWkb()
        {
            return WkbFactory.GetWkbFromLine2D(this);
        }
    }
}
