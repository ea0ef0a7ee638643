using System;
using System.Linq;
using GARRINIX.Geometry.Geodesy;
using GARRINIX.Positioning;
using DorneBex.Gis.Units;
using static GARRINIX.Geometry.MathExtensions;

namespace GARRINIX.Geometry;

/// <summary>
/// Spherical and ellipsoidal helpers. Points use X as longitude and Y as latitude, in degrees.
/// </summary>
public static class GeoMath
{
    /// <summary>
    /// The WGS84 equatorial radius in meters, used as the sphere radius below.
    /// </summary>
    public const double EarthRadius = 6378137D;

    /// <summary>
    /// Calculates the beating in degrees.
    /// https://en.wikipedia.org/wiki/Great-circle_navigation
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="destination">The destination.</param>
    /// <returns>Returns the beating in degrees.</returns>
    public static double GetBearing(this Point2D source, Point2D destination)
    {
	    // Initial great-circle bearing, clockwise from north. From (0,0) to (1,0), y = sin 1° and
	    // x = 0, giving 90, east.
	    var lat1 = ToRadians(source.Y);
	    var long1 = ToRadians(source.X);
	    var lat2 = ToRadians(destination.Y);
	    var long2 = ToRadians(destination.X);
	    var dLong = long2 - long1;

	    var y = Math.Sin(dLong) * Math.Cos(lat2);
	    var x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLong);

	    var resultDegree = ToDegrees(Math.Atan2(y, x));
	    // Atan2 gives -180..180, and this maps the result into 0..360.
	    if (resultDegree < 0)
	    {
		    resultDegree += 360; 
	    }

	    return resultDegree;
    }

    public static Point2D GetDestinationCoordinateGeodetic(this Point2D source, double bearing, double meterDistance)
    {
	    // Ellipsoidal WGS84 solution. The bearing goes to Angle in degrees, the same unit
	    // ToGlobalCoordinates passes.
	    var result = GeodeticCalculator.CalculateEndingGlobalCoordinates(
		    Ellipsoid.WGS84,
		    source.ToGlobalCoordinates(),
		    new Angle(bearing),
		    meterDistance);

	    var gnssPosition = source as GnssPosition;
	    // A GnssPosition input keeps its type, and only latitude and longitude are replaced here.
	    // Other inputs return a plain Point2D.
	    if (gnssPosition is not null)
	    {
		    return new GnssPosition(gnssPosition)
		    {
			    Latitude = result.Latitude.Degrees,
			    Longitude = result.Longitude.Degrees
		    };
	    }

	    return new Point2D(result.Longitude.Degrees, result.Latitude.Degrees);
    }

    /// <summary>
    /// Calculates the destination coordinate.
    /// https://en.wikipedia.org/wiki/Great-circle_distance
    /// https://www.webcitation.org/query?url=http%3A%2F%2Fwww.meridianworlddata.com%2FDataConvert.htm&date=2011-01-06
    /// </summary>
    /// <param name="source"></param>
    /// <param name="bearing"></param>
    /// <param name="meterDistance"></param>
    /// <returns></returns>
    public static GnssPosition GetDestinationCoordinate(this Point2D source, double bearing, double meterDistance)
    {
        var latRad = ToRadians(source.Y);
        var longRad = ToRadians(source.X);
        var bearingInRadians = ToRadians(bearing);
        // Angular distance on the sphere. 6378137 m is exactly 1 radian, about 57.3 degrees of
        // arc.
        var radianDistance = meterDistance / EarthRadius;

        var lat = Math.Asin(
            Math.Sin(latRad) * Math.Cos(radianDistance) + Math.Cos(latRad) * Math.Sin(radianDistance) *
            Math.Cos(bearingInRadians));

        var dLon = Math.Sin(bearingInRadians) * Math.Sin(radianDistance) * Math.Cos(latRad);

        var dLat = Math.Cos(radianDistance) - Math.Sin(latRad) * Math.Sin(lat);

        // The longitude is not wrapped, so results can leave the -180..180 range.
        var lon = longRad + Math.Atan2(dLon, dLat);

        var gnssPosition = source as GnssPosition;

        if (gnssPosition is not null)
        {
	        return new GnssPosition(gnssPosition)
	        {
		        Latitude = ToDegrees(lat),
		        Longitude = ToDegrees(lon)
	        };
        }

        // Other inputs give a new GnssPosition stamped now, with Z from a Point3D or 0 otherwise.
        var point3D = source as Point3D;
        return new GnssPosition(
	        DateTime.UtcNow,
	        ToDegrees(lat),
	        ToDegrees(lon),
	        point3D is null ? 0 : point3D.Z);
    }

    public static GeoDistance GetDistance(this Point2D source, Point2D destination)
    {
	    // Haversine on a sphere of EarthRadius. One degree of longitude on the equator gives about
	    // 111319.49 m.
	    var lat1 = ToRadians(source.Y);
	    var lat2 = ToRadians(destination.Y);

	    // The absolute values do not change the result, since each difference only enters through
	    // a squared sine.
	    var vLat = ToRadians(Math.Abs(destination.Y - source.Y));
	    var vLon = ToRadians(Math.Abs(destination.X - source.X));

	    double angle = Math.Pow(Math.Sin(vLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(vLon / 2), 2);

	    var radian = 2 * Math.Atan2(Math.Sqrt(angle), Math.Sqrt(1 - angle));

	    return new GeoDistance(radian * EarthRadius);
    }
    
    /// <summary>
    /// Gets the ellipsoidal distance
    /// </summary>
    /// <param name="source"></param>
    /// <param name="destination"></param>
    /// <returns></returns>
    public static GeoDistance GetEllipsoidalDistance(this Point3D source, Point3D destination)
    {
	    // Z is passed as the elevation of each GlobalPosition.
	    var measurement = GeodeticCalculator.CalculateGeodeticMeasurement(
		    Ellipsoid.WGS84, 
		    source.ToGlobalPosition(),
		    destination.ToGlobalPosition());

	    return new GeoDistance(measurement.EllipsoidalDistance);
    }

    /// <summary>
    /// Gets the slope distance
    /// </summary>
    /// <param name="source"></param>
    /// <param name="destination"></param>
    /// <returns></returns>
    public static GeoDistance GetSlopeDistance(this Point3D source, Point3D destination)
    {
	    var measurement = GeodeticCalculator.CalculateGeodeticMeasurement(
		    Ellipsoid.WGS84,
		    source.ToGlobalPosition(),
		    destination.ToGlobalPosition());

	    return new GeoDistance(measurement.PointToPointDistance);
    }

    internal static GlobalPosition ToGlobalPosition(this Point3D point)
    {
	    return new GlobalPosition(point.ToGlobalCoordinates(), point.Z);
    }
    
    internal static GlobalCoordinates ToGlobalCoordinates(this Point2D point)
    {
	    // Latitude (Y) goes first and longitude (X) second.
	    return new GlobalCoordinates(new Angle(point.Y), new Angle(point.X));
    }

    /// <summary>
    /// Calculates how far a point to line.
    /// </summary>
    /// <param name="pointA"></param>
    /// <param name="pointB"></param>
    /// <param name="position"></param>
    /// <returns>Negative if the point is at left</returns>
    public static GeoDistance GetCrossTrackError(Point2D pointA, Point2D pointB, Point2D position)
    {
	    // Approximation: the distance to the point times the sine of the bearing difference.
	    var distance = pointA.GetDistance(position);
	    var pointABearing = pointA.GetBearing(position);
	    var trackBearing = pointA.GetBearing(pointB);

	    // bearingDifference may show as negative
	    var bearingDifference = trackBearing - pointABearing;


	    // if the bearing of the two position is the same as the point's
	    if (Math.Abs(Math.Abs(bearingDifference) - 180) < 0.001)
	    {
		    // A point 180 degrees off the track, within 0.001, lies behind pointA on the track
		    // line and returns zero.
		    return new GeoDistance(0);
	    }

	    var bearingInRadian = ToRadians(bearingDifference);

	    // the more away from 0, the farther away. 
	    var finalBearing = distance.Meters * Math.Sin(bearingInRadian);

	    // -359 = 1
	    var normalTrackBearing = NormalizeAngle(bearingDifference);

	    // if its bearing is less than 180, it is to the left
	    // to the left = negative
	    if (normalTrackBearing < 180)
	    {
		    // Track 0 with a point at 270 gives -270, normalized to 90, so the point is left and
		    // the result negative. A point at 90 gives 270 and a positive result.
		    finalBearing = Math.Abs(finalBearing) * -1;
	    }
	    else
	    {
		    finalBearing = Math.Abs(finalBearing);
	    }

	    return new GeoDistance(finalBearing);
    }

    /// <summary>
    /// Converts a bearing (clockwise from north) to a cartesian angle(counter clockwise from east)
    /// </summary>
    /// <param name="bearing"></param>
    /// <returns></returns>
    public static double BearingToCartesianAngle(double bearing)
    {
	    // 0 bearing in cartesian angle is 90 degrees
	    // 360 degree bearing in cartesian angle is 90
	    var cartesianAngle = -bearing + 90;
	    // Bearing 90 gives 0, and bearing 180 gives -90, normalized to 270.
	    cartesianAngle = NormalizeAngle(cartesianAngle);

	    return cartesianAngle;
    }

    /// <summary>
    /// Normalizes the angle in two directions.
    /// </summary>
    /// <param name="angle"></param>
    /// <returns></returns>
    public static double NormalizeAngle(this double angle)
    {
	    // Maps into 0 up to but not including 360: -400 gives 320, -725 gives 355 and 725 gives 5.
	    // NaN passes through unchanged.
	    if (angle < 0)
	    {
		    if (angle < -360)
		    {
			    angle = (angle % -360) + 360;
		    }
		    else
		    {
			    angle += 360;
		    }
	    }

	    // if the angle is 360 and above
	    if (angle >= 360)
	    {
		    // Must run after the negative branch, because -720 becomes -0 + 360 = 360 there and
		    // this turns it into 0.
		    angle = angle % 360;
	    }

	    return angle;
    }

    /// <summary>
    /// Determines whether two angles are within the given tolerance.
    /// </summary>
    /// <param name="angle"></param>
    /// <param name="angle2"></param>
    /// <param name="tolerance"></param>
    /// <returns></returns>
    public static bool AreWithinTolerance(double angle, double angle2, int tolerance)
    {
	    // The tolerance is in whole degrees.
	    angle = NormalizeAngle(angle);
	    angle2 = NormalizeAngle(angle2);
	    var angleDifference = Math.Abs(angle - angle2);

	    if (angleDifference <= tolerance)
	    {
		    return true;
	    }

	    // if its provided as 0, but bearing is 360
	    angle = NormalizeAngle(angle + tolerance);
	    // Shifting both angles lets pairs across 0/360 match: 359 and 1 with tolerance 5 become 4
	    // and 6, a difference of 2.
	    angle2 = NormalizeAngle(angle2 + tolerance);
	    angleDifference = Math.Abs(angle - angle2);

	    if (angleDifference <= tolerance)
	    {
		    return true;
	    }

	    return false;
    }

	/// <summary>
	/// Gets the closest Point2d and its distance to the given point
	/// </summary>
	/// <param name="current">The given point</param>
	/// <returns>Returns the closest Point2d and its distance as tuple</returns>
	public static System.ValueTuple<Point2D, GeoDistance> GetClosestPoint(this System.Collections.Generic.IEnumerable<Point2D> points, Point2D current)
	{
		// With no points the result is (null, double.MaxValue meters). Ties keep the first point,
		// since the test is strictly less.
		Point2D closestPoint = null;
		var closestDistance = new GeoDistance(double.MaxValue);

		foreach (var pnt in points.ToArray())
		{
			// Always spherical, even for Point3D inputs.
			var geoDistance = GetDistance(pnt, current);

			if (geoDistance < closestDistance)
			{
				closestDistance = geoDistance;
				closestPoint = pnt;
			}
		}

		return new System.ValueTuple<Point2D, GeoDistance>(closestPoint, closestDistance);
	}

	/// <summary>
	/// Determines where 2 lines or 2 line segments intersect.
	///
	/// http://gamedev.stackexchange.com/a/26022
	/// </summary>
	/// <param name="p1">Start of the first line/segment.</param>
	/// <param name="p2">End of the first line/segment.</param>
	/// <param name="p3">Start of the second line/segment.</param>
	/// <param name="p4">End of the second line/segment.</param>
	/// <param name="linesIntersect">Returns whether the INFINITE LINES intersect.</param>
	/// <param name="segmentsIntersect">Returns whether the two SEGMENTS intersect.</param>
	/// <returns>The point where the two lines/segments intersect, or null if there is no such point.</returns>
	public static Point2D FindIntersection(Point2D p1, Point2D p2, Point2D p3, Point2D p4,
		out bool linesIntersect, out bool segmentsIntersect)
    {
        // Get the segments' parameters.
        var dx12 = p2.X - p1.X;
        var dy12 = p2.Y - p1.Y;
        var dx34 = p4.X - p3.X;
        var dy34 = p4.Y - p3.Y;

        // Solve for t1 and t2
        var denominator = (dy12 * dx34 - dx12 * dy34);

        // Division by zero yields infinity or NaN rather than throwing, and that is how parallel
        // lines are caught here.
        var t1 = ((p1.X - p3.X) * dy34 + (p3.Y - p1.Y) * dx34) / denominator;
        if (double.IsInfinity(t1) || double.IsNaN(t1))
        {
            // The lines are parallel (or close enough to it).
            linesIntersect = false;
            segmentsIntersect = false;
            return null;
        }
        // linesIntersect stays true from here on, even when the segments do not meet.
        linesIntersect = true;

        // (0,0)-(2,2) and (0,2)-(2,0) give denominator 8, t1 0.5 and the point (1,1). The bounds
        // below are inclusive, so touching endpoints count.
        var t2 = ((p3.X - p1.X) * dy12 + (p1.Y - p3.Y) * dx12) / -denominator;

        // Find the point of intersection.
        var intersection = new Point2D(p1.X + dx12 * t1, p1.Y + dy12 * t1);

        // The segments intersect if t1 and t2 are between 0 and 1.
        segmentsIntersect =
            (t1 >= 0) && (t1 <= 1) &&
            (t2 >= 0) && (t2 <= 1);

        // Return the point of intersection.
        return intersection;
    }
}
