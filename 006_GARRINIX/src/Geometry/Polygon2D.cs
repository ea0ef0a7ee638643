/*
 * Stores polygon rings as point lists, writes WKB through the factory and tests containment by
 * counting even-odd crossings on the first ring only.
 */
using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Geometry
{
    public class Polygon2D : IGeometry
    {
        #region Constructor

        public Polygon2D(IList<Point2D> ring)
        {
            Rings = new List<IList<Point2D>>() { ring };
        }

        public Polygon2D(IList<IList<Point2D>> rings)
        {
            Rings = rings;
        }

        #endregion

        public IList<IList<Point2D>> Rings { get; }

        public GeometryType GeometryType => GeometryType.Polygon2D;

        public virtual string ToWKt()
        {
            throw new System.NotSupportedException();
        }

        public virtual byte[] ToWkb()
        {
            return WkbFactory.GetWkbFromPolygon2D(this);
        }
        
        /// <summary>
        /// Determines if the given point is inside the polygon
        /// </summary>
        /// <param name="point">the point to test</param>
        /// <returns>true if the point is inside the polygon; otherwise, false</returns>
        /// <remarks>http://en.wikipedia.org/wiki/Even-odd_rule
        /// Modified from: http://www.ecse.rpi.edu/Homepages/wrf/Research/Short_Notes/pnpoly.html#The%20C%20Code
        /// </remarks>
        public bool Contains(Point2D point)
        {
	        if (Rings is null || Rings.Count == 0)
		        return false;

	        var ring = Rings.First();
	        var even = false;
	        var onEdge = 0; // is on an edge
	        // j starts at the last point, so the closing edge is included; an empty ring skips the
	        // loop and returns false.
	        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) 
	        {
		        // Only edges straddling the point's Y count, which also keeps the division below
		        // from dividing by a zero Y difference.
		        if ((ring[i].Y > point.Y) != (ring[j].Y > point.Y))
		        {
			        var xIntersection = ((ring[j].X - ring[i].X) * (point.Y - ring[i].Y) / (ring[j].Y - ring[i].Y))
			                            + ring[i].X;
			        if (System.Math.Abs(xIntersection - point.X) < 0.0000000005) 
			        {
				        onEdge++;
			        }
			        else if (point.X < xIntersection)
				        even = !even;
		        }
	        }
	        // Odd crossings mean inside; otherwise the point counts as inside only if an edge
	        // passed within 5e-10 in X. Square (0,0),(1,0),(1,1),(0,1) with (0.5,0.5) crosses once
	        // at x=1 and returns true.
	        return !even ? onEdge > 0 : even;
        }
    }
}
