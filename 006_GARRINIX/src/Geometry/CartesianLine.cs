/*
 * Models a straight segment between two mutable points and derives planar measures and approximate
 * metric lengths from them, reading Y as latitude and coordinates as degrees. Most instance
 * properties are recomputed from StartPoint and EndPoint through the static helpers on every read,
 * so changing a point changes every derived value at once. The static helpers also serve callers
 * with no line: angle and bearing, intersection by Cramer's rule, and moving a point by a distance
 * along an angle. Metric results come from CalculateDegreeToMeter, which turns a latitude into
 * meters per degree along each axis.
 */
using System;
using GARRINIX.Positioning;
using DorneBex.Gis.Units;
using Newtonsoft.Json;
using static GARRINIX.Geometry.GeoMath;
using static GARRINIX.Geometry.MathExtensions;

namespace GARRINIX.Geometry 
{
    public class CartesianLine
    {
        public CartesianLine(Point2D startPoint, Point2D endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }
        
        public Point2D StartPoint { get; set; }

        public Point2D EndPoint { get; set; }

        public Point2D MidPoint => new Point2D(
            (StartPoint.X + EndPoint.X) / 2.0,
            (StartPoint.Y + EndPoint.Y) / 2.0);

        public double Distance => GetCartesianDistance(StartPoint, EndPoint);
        
        public GeoDistance GeoDistance => GetGeoDistance(StartPoint, EndPoint);

        /// <summary>
        /// Dy over Dx with plain double division: a vertical line gives an infinity and identical
        /// points give NaN, with no exception.
        /// </summary>
        public double Slope => GetSlope(StartPoint, EndPoint);

        public double Dx => GetDx(StartPoint, EndPoint);
        
        public double Dy => GetDy(StartPoint, EndPoint);

        /// <summary>
        /// Scale is taken at the mean latitude of the two points; GeoDistance instead scales at
        /// StartPoint's latitude only.
        /// </summary>
        public Point2D DegreeToMeter => CalculateDegreeToMeter((StartPoint.Y + EndPoint.Y) / 2);

        /// <summary>
        /// Signed, because Dx keeps its sign: a line running toward smaller X gives a negative
        /// value.
        /// </summary>
        public GeoDistance HorizontalDistance => new GeoDistance(Dx * DegreeToMeter.X);

        public GeoDistance VerticalDistance => new GeoDistance(Dy * DegreeToMeter.Y);

        public double AngleInDegrees => GetAngleInDegrees(StartPoint, EndPoint);

        /// <summary>
        /// Turns the counterclockwise-from-east angle into a clockwise-from-north one: east (0)
        /// gives 90, north (90) gives 0 and -135 gives 225. No wrapping is applied, so west (180)
        /// gives -90 and results span -90 to 270.
        /// </summary>
        public double Bearing => 90 - AngleInDegrees;

        public double AngleInRadians => GetAngleInRadians(StartPoint, EndPoint);
        /// <summary>
        /// Cosine series of the latitude in radians. At latitude 0 every cosine is 1, so Y =
        /// 111132.92 - 559.82 + 1.175 - 0.0023 = 110574.2727 and X = 111412.84 - 93.5 + 0.118 =
        /// 111319.458 meters per degree.
        /// </summary>
        public static Point2D CalculateDegreeToMeter(double latitude)
        {
            var lat = ToRadians(latitude);
            var yDegreeToMeter = 111132.92 + (-559.82 * Math.Cos(2 * lat)) + (1.175 * Math.Cos(4 * lat)) +
                                 (-0.0023 * Math.Cos(6 * lat));
            var xDegreeToMeter = (111412.84 * Math.Cos(lat)) + (-93.5 * Math.Cos(3 * lat)) + (0.118 * Math.Cos(5 * lat));

            return new Point2D(xDegreeToMeter, yDegreeToMeter);
        }

        protected bool Equals(CartesianLine other)
        {
            return StartPoint.Equals(other.StartPoint) && EndPoint.Equals(other.EndPoint);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            
            if (ReferenceEquals(this, obj)) return true;

            // Exact runtime type comparison means a subclass instance is never equal to a plain
            // CartesianLine with the same points.
            if (obj.GetType() != GetType()) return false;

            return Equals((CartesianLine) obj);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than ^, so the start hash is scaled before the XOR and
            // a reversed line generally hashes differently, matching the ordered Equals.
            return StartPoint.GetHashCode() * 397 ^ EndPoint.GetHashCode();
        }

        /// <summary>
        /// Moves a line by a specified distance
        /// </summary>
        /// <param name="distance">distance to slide, in the same units as the coordinates</param>
        /// <returns></returns>
        public CartesianLine Slide(double distance)
        {
            // Both endpoints move along the line's own direction, so length and direction are kept
            // and a negative distance slides it backwards. The angle is in degrees, which selects
            // the degree overload.
            var newStartPoint = CalculateEndpoint(AngleInDegrees, StartPoint, distance);
            var newEndPoint = CalculateEndpoint(AngleInDegrees, EndPoint, distance);

            return new CartesianLine(newStartPoint, newEndPoint);
        }
        
        public static double GetAngleInDegrees(Point2D point1, Point2D point2)
        {
            return ToDegrees(GetAngleInRadians(point1, point2));
        }

        /// <summary>
        /// http://www.gpsweb.com/geodetic-datum-transformation-and-coordinate-systems/
        /// </summary>
        public static double GetBearing(Point2D point1, Point2D point2)
        {
            return 90 - GetAngleInDegrees(point1, point2);
        }

        public static double GetAngleInRadians(Point2D point1, Point2D point2)
        {
            var x = point2.X - point1.X;
            var y = point2.Y - point1.Y;
            // Atan2 gives -π..π counterclockwise from +X and accepts an x of zero; identical
            // points give 0.
            return Math.Atan2(y, x);
        }

        public static double GetSlope(Point2D point1, Point2D point2)
        {
            return GetDy(point1, point2) / GetDx(point1, point2);
        }

        private static double GetDx(Point2D point1, Point2D point2)
        {
            return point2.X - point1.X;
        }
        
        private static double GetDy(Point2D point1, Point2D point2)
        {
            return point2.Y - point1.Y;
        }

        public static double GetCartesianDistance(Point2D point1, Point2D point2)
        {
            return Math.Sqrt(
                Math.Pow(point1.X - point2.X, 2) +
                Math.Pow(point1.Y - point2.Y, 2));
        }
        
        public static Point2D GetIntersection(CartesianLine line, CartesianLine line2)
        {
            // Both lines are treated as infinite, so the point may lie outside either segment.
            return GetIntersection(line.StartPoint, line.EndPoint, line2.StartPoint, line2.EndPoint);
        }

        public static Point2D GetIntersection(Point2D a, Point2D b, Point2D c, Point2D d)
        {
            // Each line becomes aa·x + bb·y = cc (second line: nn·x + mm·y = oo) and is solved by
            // Cramer's rule. For (0,0)-(2,2) and (0,2)-(2,0), det = -8 and the result is (1,1).
            var aa = b.Y - a.Y;
            var bb = a.X - b.X;
            var cc = aa * a.X + bb * a.Y;

            var nn = d.Y - c.Y;
            var mm = c.X - d.X;
            var oo = nn * c.X + mm * c.Y;

            var det = aa * mm - nn * bb;
        
            // Only an exactly zero determinant returns null; nearly parallel lines yield very
            // distant points.
            if (det.Equals(0))
            {
                return null;        //these lines are parallel or on same line
            }
        
            var point = new Point2D
            {
                X = (mm * cc - bb * oo) / det, 
                Y = (aa * oo - nn * cc) / det
            };

            return point;
        }

        /// <summary>
        /// Calculates the end point.
        /// https://stackoverflow.com/a/1627472
        /// </summary>
        /// <param name="dy">Defines the y length of the triangle.</param>
        /// <param name="dx">Defines the x length of the triangle.</param>
        /// <param name="startPoint">Defines the initial point of the geometry.</param>
        /// <param name="distance">Defines the total distance of the geometry</param>
        /// <returns>The calculated end point</returns>
        public static Point2D CalculateEndpoint(double dy, double dx, Point2D startPoint, double distance)
        {
            // Only the direction of (dx, dy) matters, not its length: dy 3, dx 4, start (0,0),
            // distance 10 gives (8, 6).
            var angle = Math.Atan2(dy, dx);
            return CalculateEndpoint(angle, startPoint, distance, true);
        }
        
        /// <summary>
        /// Calculates the end point.
        /// https://stackoverflow.com/a/1627472
        /// </summary>
        /// <param name="angle">Defines the angle of the geometry</param>
        /// <param name="startPoint">Defines the initial point of the geometry.</param>
        /// <param name="distance">Defines the total distance of the geometry</param>
        /// <returns>The calculated end point</returns>
        public static Point2D CalculateEndpoint(double angle, Point2D startPoint, double distance)
        {
            return CalculateEndpoint(angle, startPoint, distance, false);
        }
        
        /// <summary>
        /// Calculates the end point.
        /// https://stackoverflow.com/a/1627472
        /// </summary>
        /// <param name="angle">Defines the angle of the geometry</param>
        /// <param name="startPoint">Defines the initial point of the geometry.</param>
        /// <param name="distance">Defines the total distance of the geometry</param>
        /// <param name="isRadians">Defines if the angle is in radians (true) or degrees (false)</param>
        /// <returns>The calculated end point</returns>
        private static Point2D CalculateEndpoint(double angle, Point2D startPoint, double distance, bool isRadians)
        {
            // Polar offset in the start point's own coordinate units; angle 0 moves along +X.
            var angleInRadians = isRadians ? angle : ToRadians(angle);
                
            var dy = distance * Math.Sin(angleInRadians);
            var dx = distance * Math.Cos(angleInRadians);

            return new Point2D(startPoint.X + dx, startPoint.Y + dy);
        }
        
        public static double RadiansToDegrees(double radians)
        {
            return radians * (180 / Math.PI);
        }

        public void Reverse()
        {
            var swap = StartPoint;
            StartPoint = EndPoint;
            EndPoint = swap;
        }

        /// <summary>
        /// Returns a new line and leaves the argument untouched, unlike the instance Reverse.
        /// </summary>
        public static CartesianLine Reverse(CartesianLine cartesianLine) =>
            new CartesianLine(cartesianLine.EndPoint, cartesianLine.StartPoint);

        [Obsolete] 
        public static GnssPosition GetDestinationCoordinate(Point2D point2D, double bearing, double meters)
        {
            // Holds the bearing as a counterclockwise-from-east angle, still in degrees until the
            // next line.
            var radians = 90 - bearing;
            var radian = ToRadians(radians);
            var sin = Math.Sin(radian);
            var cos = Math.Cos(radian);
            
            // Meters are divided by meters per degree at the start latitude to get a degree offset
            // on each axis.
            var degreeToMeter = CalculateDegreeToMeter(point2D.Y);

            var gnssPosition = point2D as GnssPosition;
            var newPoint2D = new Point2D(
                point2D.X + (cos / degreeToMeter.X) * meters,
                point2D.Y + (sin / degreeToMeter.Y) * meters);
            
            // A GnssPosition input is copied with the new coordinates and the current UTC time;
            // any other point yields a new GnssPosition with NaN as its last argument.
            return gnssPosition is not null ? new GnssPosition(gnssPosition)
            {
                TimeStamp = DateTime.UtcNow,
                Latitude = newPoint2D.Y,
                Longitude = newPoint2D.X
            } : new GnssPosition(DateTime.UtcNow, newPoint2D.Y, newPoint2D.X, double.NaN);
        }

        public static GeoDistance GetGeoDistance(Point2D a, Point2D b)
        {
            // Flat approximation scaled at a's latitude only, so swapping a and b can change the
            // result when their latitudes differ.
            var degreeToMeter = CalculateDegreeToMeter(a.Y);
            var dxMeters = degreeToMeter.X * GetDx(a, b);
            var dyMeters = degreeToMeter.Y * GetDy(a, b);
        
            return new GeoDistance(Math.Sqrt(Math.Pow(dxMeters, 2) + Math.Pow(dyMeters,2)));
        }
    }
}
