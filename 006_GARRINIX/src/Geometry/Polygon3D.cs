/*
 * Holds 3D polygon rings, either as given or as one ring wrapped in a new list; the rings are
 * settable, WKB goes through the factory and WKT throws NotSupportedException.
 */
using System.Collections.Generic;

namespace GARRINIX.Geometry
{
    public class Polygon3D : IGeometry
    {
        #region Ctor

        public Polygon3D(IList<IList<Point3D>> rings)
        {
            Rings = rings;
        }
        public Polygon3D(IList<Point3D> ring)
        {
            Rings = new List<IList<Point3D>>() { ring };
        }

        #endregion

        public IList<IList<Point3D>> Rings { get; set; }

        public GeometryType GeometryType => GeometryType.Polygon3D;

        public virtual string ToWKt()
        {
            throw new System.NotSupportedException();
        }

        public virtual byte[] ToWkb()
        {
            return WkbFactory.GetWkbFromPolygon3D(this);
        }
    }
}
