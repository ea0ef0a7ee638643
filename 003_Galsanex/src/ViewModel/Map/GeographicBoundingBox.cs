using System.Globalization;
using System.Runtime.CompilerServices;
using GARRINIX.Geometry;
using Galsanex.Storage;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// Defines a geographic bounding box described by two longitude lines and two
/// latitude lines as follows:
/// <list type="bullet">
/// <item><description>
/// The North line is the intersection of the horizontal line through the point
/// of maximum latitude with the meridian of 0° longitude.
/// </description></item>
/// <item><description>
/// The South line is the intersection of the horizontal line through the point
/// of minimum latitude with the meridian of 0° longitude.
/// </description></item>
/// <item><description>
/// The West line is the intersection of the vertical line through the point of
/// minimum longitude with the equator.
/// </description></item>
/// <item><description>
/// The East line is the intersection of the vertical line through the point of
/// maximum longitude with the equator.
/// </description></item>
/// </list>
/// </summary>
public record GeographicBoundingBox
{
    /// <summary>
    /// Only North and South are clamped on construction; West and East are stored exactly as given.
    /// </summary>
    private readonly double _north;
    private readonly double _south;
    private readonly double _east;
    private readonly double _west;

    /// <summary>
    /// Initializes a new instance of the <see cref="GeographicBoundingBox"/>
    /// record.
    /// </summary>
    public GeographicBoundingBox()
        : this(0.0, 0.0, 0.0, 0.0) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="GeographicBoundingBox"/>
    /// record.
    /// </summary>
    /// <param name="south">The south bound.</param>
    /// <param name="west">The west bound.</param>
    /// <param name="north">The north bound.</param>
    /// <param name="east">The east bound.</param>
    public GeographicBoundingBox(double south, double west, double north, double east)
    {
        // South and North go through their init accessors so they are clamped to [-90, 90]; West
        // and East are assigned to the fields directly.
        South = south;
        _west = west;
        North = north;
        _east = east;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GeographicBoundingBox"/>
    /// record with the bounds of a stored extent.
    /// </summary>
    public GeographicBoundingBox(GeographicExtent extent)
        : this(extent.South, extent.West, extent.North, extent.East) { }

    /// <summary>
    /// Gets the Easterly line of the box; that is, the intersection of the
    /// vertical line through the point of maximum longitude with the equator.
    /// </summary>
    public double East => _east;

    /// <summary>
    /// Gets the Northerly line of the box; that is, the intersection of the
    /// horizontal line through the point of maximum latitude with the meridian
    /// of 0° longitude.
    /// </summary>
    public double North
    {
        get => _north;
        // Clamps to [-90, 90]: 95 becomes 90 and -100 becomes -90.
        private init => _north = Math.Min(Math.Max(value, -90.0), 90);
    }

    /// <summary>
    /// Gets the North-East corner of the box.
    /// </summary>
    public Point2D NorthEast => new Point2D(East, North);

    /// <summary>
    /// Gets the Southerly line of the box; that is, the intersection of the
    /// horizontal line through the point of minimum latitude with the meridian
    /// of 0° longitude.
    /// </summary>
    public double South
    {
        get => _south;
        private init => _south = Math.Min(Math.Max(value, -90.0), 90);
    }

    /// <summary>
    /// Gets the South-West corner of the box.
    /// </summary>
    public Point2D SouthWest => new Point2D(West, South);

    /// <summary>
    /// Gets the Westerly line of the box; that is, the intersection of the
    /// vertical line through the point of minimum longitude with the equator.
    /// </summary>
    public double West => _west;

    /// <summary>
    /// Gets the width of the bounding box in degrees.
    /// </summary>
    public double Width => East - West;

    /// <summary>
    /// Gets the height of the bounding box in degrees.
    /// </summary>
    public double Height => North - South;

    /// <summary>
    /// Parses a <see cref="GeographicBoundingBox"/> from a string in the format
    /// "South,West,North,East".
    /// </summary>
    /// <param name="s">The string to parse.</param>
    /// <returns>The parsed <see cref="GeographicBoundingBox"/>.</returns>
    /// <exception cref="FormatException">
    /// Thrown when the string is not in the expected format.
    /// </exception>
    public static GeographicBoundingBox Parse(string s)
    {
        // Float accepts whitespace, a sign, a decimal point and an exponent but no thousands
        // separator. The invariant culture keeps '.' as the decimal mark on any device locale, so
        // a comma can only separate fields.
        const NumberStyles fmt = NumberStyles.Float;
        // Order is South,West,North,East, e.g. "-10,20,30,40". A missing or extra field fails the
        // count check, and an empty or non-numeric field makes double.Parse throw FormatException.
        string[] tokens = s.Split(',');
        if (tokens.Length != 4)
        {
            throw new FormatException("BoundingBox string must be a comma-separated list of four double values.");
        }

        return new GeographicBoundingBox(
            double.Parse(tokens[0], fmt, CultureInfo.InvariantCulture),
            double.Parse(tokens[1], fmt, CultureInfo.InvariantCulture),
            double.Parse(tokens[2], fmt, CultureInfo.InvariantCulture),
            double.Parse(tokens[3], fmt, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Determines whether the specified point lies within this bounding box.
    /// </summary>
    /// <param name="point">The point, where X is longitude and Y is latitude.</param>
    /// <returns>
    /// <see langword="true"/> if the point is within the bounding box; otherwise, <see langword="false"/>.
    /// </returns>
    public bool Contains(Point2D point)
    {
        double x = point.X;
        double y = point.Y;
        return Contains(x, y);
    }

    /// <summary>
    /// Determines whether the specified coordinates lie within this bounding box.
    /// </summary>
    /// <param name="x">The longitude coordinate to test.</param>
    /// <param name="y">The latitude coordinate to test.</param>
    /// <returns>
    /// <see langword="true"/> if the coordinates are within the bounding box;
    /// otherwise, <see langword="false"/>.
    /// </returns>
    public bool Contains(double x, double y)
    {
        // All four bounds are inclusive, so a point on an edge counts as inside. Longitude is
        // tested as a plain range, so when West exceeds East no x passes both tests.
        if (x > East)
        {
            return false;
        }

        if (x < West)
        {
            return false;
        }

        if (y > North)
        {
            return false;
        }

        if (y < South)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns a value that indicates whether the specified bounding box is
    /// fully within this geographic bounding box.
    /// </summary>
    /// <param name="box">The box to test.</param>
    /// <returns>
    /// <see langword="true"/> if the bounding box is within this geographic
    /// bounding box; otherwise, <see langword="false"/>.
    /// </returns>
    public bool Contains(GeographicBoundingBox box)
    {
        // A null box is never contained.
        if (box is null) return false;
        // Both boxes are axis-aligned, so having the south-west and north-east corners inside puts
        // the whole box inside.
        return Contains(box.West, box.South) &&
            Contains(box.East, box.North);
    }

    /// <summary>
    /// Gets the geometric center of this bounding box.
    /// </summary>
    public Point2D Center
    {
        get
        {
            // Plain mean, e.g. South 10 and North 30 give 20.
            double latitude = (South + North) / 2.0;
            double longitude = CalculateMidpointLongitude(West, East);
            return new Point2D(longitude, latitude);
        }
    }

    /// <summary>
    /// West 160 and East -170 give (160 + 190) / 2 = 175. West 170 and East -160 give 185, which
    /// wraps to -175.
    /// </summary>
    private double CalculateMidpointLongitude(double west, double east)
    {
        if (west <= east)
        {
            // Normal case - no date line crossing
            return(west + east)/2;
        }
        
        // Crossing date line - add 360 to east, then normalize
        double midpoint = (west + (east + 360)) / 2;
        // Exactly 180 is kept as 180, not -180.
        return midpoint > 180 ? midpoint - 360 : midpoint;
    }
}
