using NetTopologySuite.Geometries;

namespace Galsanex.Data.Export;

/// <summary>
/// Transforms NetTopologySuite geometries into a new coordinate space by applying a
/// per-coordinate transform function. The transform receives (X, Y, Z) and should
/// return the transformed (X, Y, Z). This preserves Z values through reprojection.
/// </summary>
public class CoordinateSequenceTransformer(
    Func<(double X, double Y, double Z), (double X, double Y, double Z)> transform) : ICoordinateSequenceFilter
{
    private readonly Func<(double X, double Y, double Z), (double X, double Y, double Z)> _transform = transform;

    /// <summary>
    /// Returning false makes NetTopologySuite visit every coordinate of every component instead of
    /// stopping early.
    /// </summary>
    public bool Done => false;
    /// <summary>
    /// Always true, so the geometry's cached envelope is rebuilt after filtering.
    /// </summary>
    public bool GeometryChanged => true;

    public void Filter(CoordinateSequence seq, int i)
    {
        var x = seq.GetX(i);
        var y = seq.GetY(i);
        var z = seq.GetZ(i);
        var (tx, ty, tz) = _transform((x, y, z));
        seq.SetX(i, tx);
        seq.SetY(i, ty);
        seq.SetZ(i, tz);
    }
}
