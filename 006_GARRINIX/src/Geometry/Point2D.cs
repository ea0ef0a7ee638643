using System;
using Newtonsoft.Json;
using DorneBex.Gis.Units;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// 2D point.
    /// </summary>
    public class Point2D : IGeometry
    {
        #region Ctor

        /// <summary>
        /// The geo helpers read X as longitude and Y as latitude, in degrees.
        /// </summary>
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public Point2D()
        {
        }

        #endregion

        /// <summary>
        /// Gets the magnitude.
        /// </summary>
        /// <value>
        /// The magnitude.
        /// </value>
        [JsonIgnore]
        public double Magnitude => Math.Sqrt(X * X + Y * Y);

        /// <summary>
        /// Gets the unit vector.
        /// </summary>
        /// <value>
        /// The unit vector.
        /// </value>
        [JsonIgnore]
        public Point2D Unit
        {
            get
            {
                // At the origin the magnitude is 0, so both components become NaN.
                var magnitude = Math.Sqrt(X * X + Y * Y);
                return new Point2D(X / magnitude, Y / magnitude);
            }
        }

        /// <summary>
        /// Gets or sets the x value.
        /// </summary>
        /// <value>
        /// The x value.
        /// </value>
        public double X { get; set; }

        /// <summary>
        /// Gets or sets the y value.
        /// </summary>
        /// <value>
        /// The y value.
        /// </value>
        public double Y { get; set; }

        /// <summary>
        /// Gets the geometry type.
        /// </summary>
        /// <value>
        /// The geometry type.
        /// </value>
        public virtual GeometryType GeometryType => GeometryType.Point2D;

        /// <summary>
        /// Converts to WKT.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.NotSupportedException"></exception>
        public virtual string ToWKt()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Converts the point to WKB.
        /// </summary>
        /// <returns></returns>
        public virtual byte[] ToWkb()
        {
            return WkbFactory.GetWkbFromPoint2D(this);
        }

        /// <summary>
        /// The == operator.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>The result.</returns>
        public static bool operator ==(Point2D left, Point2D right)
        {
            // object.Equals handles nulls: two nulls are equal, one null is not, and nothing
            // throws.
            return object.Equals(left, right);
        }

        /// <summary>
        /// The != operator.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>The result.</returns>
        public static bool operator !=(Point2D left, Point2D right)
        {
            return !object.Equals(left, right);
        }

        /// <summary>
        /// The + operator.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>The result.</returns>
        public static Point2D operator +(Point2D left, Point2D right)
        {
            // Always returns a Point2D, so the Z of Point3D operands is dropped; the same holds
            // for -, * and /.
            return new Point2D(left.X + right.X, left.Y + right.Y);
        }

        /// <summary>
        /// The - operator.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>The result.</returns>
        public static Point2D operator -(Point2D left, Point2D right)
        {
            return new Point2D(left.X - right.X, left.Y - right.Y);
        }

        public static Point2D operator *(Point2D point, double scale)
        {
            return new Point2D(point.X * scale, point.Y * scale);
        }

        public static Point2D operator /(Point2D point, double divisor)
        {
            return new Point2D(point.X / divisor, point.Y / divisor);
        }

        public override bool Equals(object obj)
        {
	        if (obj is null)
		        return false;

	        if (ReferenceEquals(this, obj))
		        return true;

	        // Exact type match, so a Point2D never equals a Point3D with the same X and Y.
	        if (obj.GetType() != GetType())
		        return false;

			return Equals((Point2D)obj);
        }

        public override int GetHashCode()
        {
	        // X and Y are settable, so a point must not change while it is a hash key.
	        return (X.GetHashCode() * 397) ^ Y.GetHashCode();
        }
        
        /// <summary>
        /// Gets the distance to the given point.
        /// </summary>
        /// <param name="point">The other point.</param>
        /// <returns>The distance along the (ellipsoidal) path.</returns>
        public GeoDistance DistanceTo(Point2D point)
        {
            // Ellipsoidal distance only when both are Point3D with non-NaN Z. Every other case
            // uses the spherical GetDistance.
            Point3D thisAsPoint3D = this as Point3D;
            if (thisAsPoint3D != null)
            {
                Point3D pointAsPoint3D = point as Point3D;
                if (pointAsPoint3D != null && !double.IsNaN(pointAsPoint3D.Z) && !double.IsNaN(thisAsPoint3D.Z))
                {
                    return GeoMath.GetEllipsoidalDistance(thisAsPoint3D, pointAsPoint3D);
                }
            }
            return GeoMath.GetDistance(this, point);  
        }

        public override string ToString()
        {
            // Uses the current culture's number format, so the decimal separator can be a comma.
            return $"{X}, {Y}";
        }

        protected bool Equals(Point2D other)
        {
            // double.Equals treats NaN as equal to NaN, unlike ==.
            return X.Equals(other.X) && Y.Equals(other.Y);
        }
    }
}
