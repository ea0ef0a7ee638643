/*
 * Keeps a line from point A to point B, plus an orientation naming the corners it runs between,
 * and derives five bearings from them. Each setter of PointA, PointB and Orientation reruns
 * Calculate, so the bearings always follow the latest assignment. While either point is null, all
 * five bearings are zero. Calculate takes the A-to-B bearing from GeoMath and offsets it by
 * multiples of 90 degrees, chosen by orientation, to get the bearing in each field direction.
 * AdjustBearing then brings each result into range. Equality and hashing use only the orientation
 * and the two points, never the derived bearings.
 */
namespace GARRINIX;

using Geometry;

public class FieldABLine : IEquatable<FieldABLine>
{
    /// <summary>
    /// Backing fields for the three inputs; Equals and GetHashCode read these directly rather than
    /// the properties.
    /// </summary>
    private ABLineOrientation _orientation;
    private Point2D _pointA;
    private Point2D _pointB;

    /// <summary>
    /// Each property assignment below already triggers Calculate. The call at the end runs once all
    /// three inputs are in place.
    /// </summary>
    public FieldABLine(Point2D pointA, Point2D pointB, ABLineOrientation orientation)
    {
        PointA = pointA;
        PointB = pointB;
        Orientation = orientation;

        Calculate();
    }

    /// <summary>
    /// Leaves both points null and the orientation at its default, so every bearing reads 0 until
    /// both points are assigned.
    /// </summary>
    public FieldABLine()
    {
    }

    /// <summary>
    /// ABLineBearing is the raw GeoMath result. The four direction bearings are offsets of it,
    /// normalised by AdjustBearing.
    /// </summary>
    public double ABLineBearing { get; private set; }
    public double BottomToTopBearing { get; private set; }
    public double LeftToRightBearing { get; private set; }

    public ABLineOrientation Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;
            Calculate();
        }
    }

    public Point2D PointA
    {
        get => _pointA;
        set
        {
            _pointA = value;
            Calculate();
        }
    }

    public Point2D PointB
    {
        get => _pointB;
        set
        {
            _pointB = value;
            Calculate();
        }
    }

    public double RightToLeftBearing { get; private set; }
    public double TopToBottomBearing { get; private set; }

    public bool Equals(FieldABLine other)
    {
        if (ReferenceEquals(null, other))
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Points are compared with object.Equals, so two null points count as equal, and otherwise
        // Point2D's own equality decides.
        return _orientation == other._orientation && Equals(_pointA, other._pointA)
            && Equals(_pointB, other._pointB);
    }

    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // The exact type check means an instance of a derived type never equals a plain
        // FieldABLine, even with the same points and orientation.
        return obj.GetType() == typeof(FieldABLine) && Equals((FieldABLine)obj);
    }

    public override int GetHashCode()
    {
        // The multiply-and-xor steps may overflow, and unchecked lets them wrap instead of
        // throwing. A null point adds 0, which agrees with Equals treating two null points as
        // equal.
        unchecked
        {
            var hashCode = (int)_orientation;
            hashCode = (hashCode * 397) ^ (_pointA != null ? _pointA.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (_pointB != null ? _pointB.GetHashCode() : 0);
            return hashCode;
        }
    }

    /// <summary>
    /// The static object.Equals returns true when both sides are null and false when only one is,
    /// before it reaches the overridden Equals.
    /// </summary>
    public static bool operator ==(FieldABLine left, FieldABLine right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(FieldABLine left, FieldABLine right)
    {
        return !Equals(left, right);
    }

    /// <summary>
    /// Unlike the PointB setter, which accepts null and zeroes every bearing, this rejects null
    /// before assigning. The assignment goes through the setter, so the bearings are recomputed.
    /// </summary>
    public void MoveB(Point3D pointB)
    {
        if (pointB == null)
        {
            throw new ArgumentNullException(nameof(pointB));
        }

        PointB = pointB;
    }

    private void Calculate()
    {
        // Zeroing here keeps stale bearings from surviving after a point is cleared. It also skips
        // the orientation switches, which would otherwise need a bearing from two points.
        if (PointA is null || PointB is null)
        {
            ABLineBearing = 0;
            BottomToTopBearing = 0;
            LeftToRightBearing = 0;
            TopToBottomBearing = 0;
            RightToLeftBearing = 0;

            return;
        }

        // ABLineBearing must be set first, because all four Get*Bearing methods read it.
        ABLineBearing = GeoMath.GetBearing(PointA, PointB);
        BottomToTopBearing = AdjustBearing(GetBottomToTopBearing());
        LeftToRightBearing = AdjustBearing(GetLeftToRightBearing());
        TopToBottomBearing = AdjustBearing(GetTopToBottomBearing());
        RightToLeftBearing = AdjustBearing(GetRightToLeftBearing());
    }

    /// <summary>
    /// A negative value gets one 360 added, so -240 becomes 120. Values above 360 drop by 360 until
    /// they are at most 360, so 450 becomes 90. Exactly 360 is kept as 360. One addition is enough
    /// for results down to -360.
    /// </summary>
    private double AdjustBearing(double bearing)
    {
        if (bearing < 0)
        {
            return 360 + bearing;
        }

        while (bearing > 360)
        {
            bearing -= 360;
        }

        return bearing;
    }

    /// <summary>
    /// For each orientation the four direction bearings are 90-degree steps apart. With
    /// BottomLeftToTopLeft and an A-to-B bearing of 30, the results are bottom-to-top 30,
    /// left-to-right 120, top-to-bottom 210 and right-to-left 300.
    /// </summary>
    private double GetBottomToTopBearing()
    {
        switch (Orientation)
        {
            case ABLineOrientation.BottomLeftToTopLeft:
                return ABLineBearing;

            case ABLineOrientation.BottomLeftToBottomRight:
                return ABLineBearing - 90;

            case ABLineOrientation.TopLeftToBottomLeft:
                return ABLineBearing - 180;

            case ABLineOrientation.TopLeftToTopRight:
                return ABLineBearing - 90;

            case ABLineOrientation.TopRightToTopLeft:
                return ABLineBearing - 270;

            case ABLineOrientation.TopRightToBottomRight:
                return ABLineBearing - 180;

            case ABLineOrientation.BottomRightToTopRight:
                return ABLineBearing;

            case ABLineOrientation.BottomRightToBottomLeft:
                return ABLineBearing - 270;

            default:
                // Reached when Orientation holds a value other than these eight. The exception
                // then escapes from Calculate, and so from whichever setter or constructor called
                // it.
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Worked example: with TopRightToTopLeft and an A-to-B bearing of 270, the result is 270 - 90
    /// = 180.
    /// </summary>
    private double GetTopToBottomBearing()
    {
        switch (Orientation)
        {
            case ABLineOrientation.BottomLeftToTopLeft:
                return ABLineBearing + 180;

            case ABLineOrientation.BottomLeftToBottomRight:
                return ABLineBearing + 90;

            case ABLineOrientation.TopLeftToBottomLeft:
                return ABLineBearing;

            case ABLineOrientation.TopLeftToTopRight:
                return ABLineBearing + 90;

            case ABLineOrientation.TopRightToTopLeft:
                return ABLineBearing - 90;

            case ABLineOrientation.TopRightToBottomRight:
                return ABLineBearing;

            case ABLineOrientation.BottomRightToTopRight:
                return ABLineBearing + 180;

            case ABLineOrientation.BottomRightToBottomLeft:
                return ABLineBearing - 90;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Worked example: with TopRightToBottomRight and an A-to-B bearing of 180, the result is 180 -
    /// 90 = 90.
    /// </summary>
    private double GetLeftToRightBearing()
    {
        switch (Orientation)
        {
            case ABLineOrientation.BottomLeftToTopLeft:
                return ABLineBearing + 90;

            case ABLineOrientation.BottomLeftToBottomRight:
                return ABLineBearing;

            case ABLineOrientation.TopLeftToBottomLeft:
                return ABLineBearing - 90;

            case ABLineOrientation.TopLeftToTopRight:
                return ABLineBearing;

            case ABLineOrientation.TopRightToTopLeft:
                return ABLineBearing - 180;

            case ABLineOrientation.TopRightToBottomRight:
                return ABLineBearing - 90;

            case ABLineOrientation.BottomRightToTopRight:
                return ABLineBearing + 90;

            case ABLineOrientation.BottomRightToBottomLeft:
                return ABLineBearing - 180;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Worked example: with TopLeftToBottomLeft and an A-to-B bearing of 180, the result is 180 +
    /// 90 = 270.
    /// </summary>
    private double GetRightToLeftBearing()
    {
        switch (Orientation)
        {
            case ABLineOrientation.BottomLeftToTopLeft:
                return ABLineBearing + 270;

            case ABLineOrientation.BottomLeftToBottomRight:
                return ABLineBearing + 180;

            case ABLineOrientation.TopLeftToBottomLeft:
                return ABLineBearing + 90;

            case ABLineOrientation.TopLeftToTopRight:
                return ABLineBearing + 180;

            case ABLineOrientation.TopRightToTopLeft:
                return ABLineBearing;

            case ABLineOrientation.TopRightToBottomRight:
                return ABLineBearing + 90;

            case ABLineOrientation.BottomRightToTopRight:
                return ABLineBearing + 270;

            case ABLineOrientation.BottomRightToBottomLeft:
                return ABLineBearing;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
