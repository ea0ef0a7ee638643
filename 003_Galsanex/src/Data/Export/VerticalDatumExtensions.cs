using DorneBex.DataSync.Template;
using GARRINIX.Geometry;
using GARRINIX.Positioning;

namespace Galsanex.Data.Export;

/// <summary>
/// Reads a point's height in the project's vertical datum for export.
/// </summary>
public static class VerticalDatumExtensions
{
    /// <summary>
    /// A point's Z is its sea level altitude. An ellipsoidal datum adds the geoid height that the
    /// position carries (receiver and geoid decorator keep it relative to Z); points without one, and
    /// every other datum, export Z as stored. A 2D point has no height and gives NaN.
    /// </summary>
    public static double GetElevationForVerticalDatum(this Point2D point, VerticalDatum verticalDatum)
    {
        if (point is not Point3D point3D)
        {
            return double.NaN;
        }

        if (verticalDatum == VerticalDatum.Ellipsoid && point is GnssPosition { GeoidHeight: double geoidHeight } && !double.IsNaN(geoidHeight))
        {
            return point3D.Z + geoidHeight;
        }

        return point3D.Z;
    }
}
