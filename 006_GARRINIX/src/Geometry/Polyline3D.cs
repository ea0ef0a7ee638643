/*
 * A 3D line string that copies its points into a list of its own and serializes only to well-known
 * binary, through WkbFactory's line-string writer with Z.
 */
using System.Collections.Generic;

namespace GARRINIX.Geometry
{
    public class Polyline3D : IGeometry
    {
        public Polyline3D(IEnumerable<Point3D> points)
        {
            // Copying here means later changes to the caller's sequence never reach Points.
            Points = new List<Point3D>(points);
        }

        public IList<Point3D> Points { get; }

        public virtual GeometryType GeometryType => GeometryType.Line3D;

        public virtual string ToWKt()
        {
            throw new System.NotSupportedException();
        }

        public virtual byte[] ToWkb()
        {
            return WkbFactory.GetWkbFromLine3D(this);
        }
    }
}
