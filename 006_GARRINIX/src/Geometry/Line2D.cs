using System.Collections.Generic;
using DorneBex.Gis.Units;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// 2D line.
    /// </summary>
    public class Line2D : IGeometry
    {
        #region Fields

        /// <summary>
        /// Filled on the first read of Distance and never reset, so points added later are not
        /// counted.
        /// </summary>
        private GeoDistance? _distance;

        #endregion

        #region Ctor

        public Line2D(IEnumerable<Point2D> points)
        {
            // Copies the points, so later changes to the source collection do not affect this
            // line.
            Points = new List<Point2D>(points);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the points.
        /// </summary>
        /// <value>
        /// The points.
        /// </value>
        public IList<Point2D> Points { get; }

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
        public virtual GeometryType GeometryType => GeometryType.Line2D;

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
	        // The WKB comes from a Polyline2D copy of the points.
	        return WkbFactory.GetWkbFromLine2D(new Polyline2D(Points));
        }
        
        #endregion

        #region Helper Methods

        private GeoDistance ComputeDistance()
        {
            // Sum of segment lengths, zero for fewer than two points. Point3D pairs with valid Z
            // use the ellipsoid through DistanceTo.
            var distance = new GeoDistance(0);
            for (int i = 1; i < Points.Count; i++)
            {
                distance += Points[i - 1].DistanceTo(Points[i]);
            }

            return distance;
        }

        #endregion
    }
}
