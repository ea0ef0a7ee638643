using System;
using GARRINIX.Units;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// 3D point.
    /// </summary>
    public class Point3D : Point2D
    {
        #region Ctor

        public Point3D(double x, double y, double z)
            : base(x, y)
        {
            // A NaN Z makes DistanceTo use the spherical distance.
            Z = z;
        }

        public Point3D()
        {
        }

        #endregion

        /// <summary>
        /// Gets the geometry type.
        /// </summary>
        /// <value>
        /// The geometry type.
        /// </value>
        public override GeometryType GeometryType => GeometryType.Point3D;

        /// <summary>
        /// Gets or sets the Z value.
        /// </summary>
        /// <value>
        /// The Z value.
        /// </value>
        public double Z { get; set; }

        /// <summary>
        /// The == operator.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>The result.</returns>
        public static bool operator ==(Point3D left, Point3D right)
        {
            // Chosen only when both operands are typed as Point3D. Otherwise the Point2D operator
            // runs, with the same result through object.Equals.
            return object.Equals(left, right);
        }

        /// <summary>
        /// The != operator.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>The result.</returns>
        public static bool operator !=(Point3D left, Point3D right)
        {
            return !object.Equals(left, right);
        }

		public override bool Equals(object obj)
		{
			if (obj is null)
				return false;

			if (ReferenceEquals(this, obj))
				return true;

			if (obj.GetType() != GetType())
				return false;

			return Equals((Point3D)obj);
		}

		public override int GetHashCode()
		{
			// Combines the X/Y hash with Z. Multiplication binds tighter than XOR.
			return base.GetHashCode() * 397 ^ Z.GetHashCode();
		}

		/// <summary>
		/// Converts to WKT.
		/// </summary>
		/// <returns></returns>
		/// <exception cref="System.NotSupportedException"></exception>
		public override string ToWKt()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Converts to WKB.
        /// </summary>
        /// <returns></returns>
        public override byte[] ToWkb()
        {
	        return WkbFactory.GetWkbFromPoint3D(this);
        }

        protected bool Equals(Point3D other)
        {
	        // Compares X and Y through the Point2D overload, then Z.
	        return base.Equals(other) && Z.Equals(other.Z);
        }
    }
}
