using System;

namespace GARRINIX.Geometry.Geodesy
{
    /// <summary>
    /// The result of an inverse problem between two positions.
    /// </summary>
    public sealed class GeodeticMeasurement
    {
        public GeodeticMeasurement(double ellipsoidalDistance, double elevationChange)
        {
            EllipsoidalDistance = ellipsoidalDistance;
            ElevationChange = elevationChange;
        }

        /// <summary>
        /// Meters along the ellipsoid surface.
        /// </summary>
        public double EllipsoidalDistance { get; }

        /// <summary>
        /// Meters, end elevation minus start elevation.
        /// </summary>
        public double ElevationChange { get; }

        /// <summary>
        /// The surface distance and the change of elevation combined as the two sides of a right
        /// triangle.
        /// </summary>
        public double PointToPointDistance => Math.Sqrt(EllipsoidalDistance * EllipsoidalDistance + ElevationChange * ElevationChange);
    }
}
