using System.Collections.Generic;
using System.Linq;
using DorneBex.Gis.Units;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// 3D line.
    /// </summary>
    public class Line3D : IGeometry
    {
        #region Fields

        /// <summary>
        /// Filled on the first read of Distance and never reset, so replacing array elements later
        /// leaves the value unchanged.
        /// </summary>
        private GeoDistance? _distance;

        #endregion

        #region Ctor

        public Line3D(IEnumerable<Point3D> points)
        {
            // Copies into an array, so the point count is fixed after construction.
            Points = points.ToArray();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the points.
        /// </summary>
        /// <value>
        /// The points.
        /// </value>
        public Point3D[] Points { get; }

        /// <summary>
        /// Gets the distance.
        /// </summary>
        public GeoDistance Distance => _distance ?? (GeoDistance)(_distance = ComputeDistance());

        /// <summary>
        /// Gets the geometry type.
        /// </summary>
        /// <value>
        /// The geometry type.
        /// </value>
        public GeometryType GeometryType => GeometryType.Line3D;

        /// <summary>
        /// Converts to WKT.
        /// </summary>
        /// <returns></returns>
        public virtual string ToWKt()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Converts to WKB.
        /// </summary>
        /// <returns></returns>
        public virtual byte[] ToWkb()
        {
            return WkbFactory.GetWkbFromLine3D(new Polyline3D(Points));
        }

        #endregion

        #region Helper Methods

        private GeoDistance ComputeDistance()
        {
            // Sum of segment lengths, zero for zero or one point. A segment where either Z is NaN
            // uses the spherical distance.
            var distance = new GeoDistance(0);
            for (int i = 1; i < Points.Length; i++)
            {
                distance += Points[i - 1].DistanceTo(Points[i]);
            }

            return distance;
        }

        #endregion
    }
}
