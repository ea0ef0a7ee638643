/*
 * Applies a caller-supplied function to each coordinate of a NetTopologySuite sequence and writes
 * the returned x, y and z back in place.
 */
using NetTopologySuite.Geometries;

namespace Galsanex.Data.Export.Csv;

public class CoordinateSequenceTransformer : ICoordinateSequenceFilter
{
  private readonly Func<(double x, double y, double z), (double x, double y, double z)> _transform;

  public CoordinateSequenceTransformer(
    Func<(double x, double y, double z), (double x, double y, double z)> transform)
  {
    _transform = transform;
  }

  /// <summary>
  /// Returning false visits every coordinate, and GeometryChanged true makes the geometry refresh
  /// cached data like its envelope.
  /// </summary>
  public bool Done => false;

  public bool GeometryChanged => true;

  public void Filter(CoordinateSequence seq, int i)
  {
    var x = seq.GetX(i);
    var y = seq.GetY(i);
    var z = seq.GetZ(i);
    var result = _transform((x, y, z));
    seq.SetX(i, result.x);
    seq.SetY(i, result.y);
    seq.SetZ(i, result.z);
  }
}
