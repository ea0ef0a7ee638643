using System;

namespace Galsanex.Data.Export;

/// <summary>
/// Converts coordinates for KML export, optionally reprojecting them first.
/// </summary>
internal sealed class KmlCoordinateContext
{
    /// <summary>
    /// When null, coordinates are not reprojected, only reordered.
    /// </summary>
    private readonly Func<double, double, (double longitude, double latitude)>? _transform;

    public KmlCoordinateContext(int srid, DorneBex.DataSync.Template.VerticalDatum verticalDatum, Func<double, double, (double longitude, double latitude)>? transform)
    {
        Srid          = srid;
        VerticalDatum = verticalDatum;
        _transform    = transform;
    }

    public int Srid { get; }

    public DorneBex.DataSync.Template.VerticalDatum VerticalDatum { get; }

    /// <summary>
    /// Both paths return latitude first, then longitude, whatever the tuple element names say; for
    /// example, input (10, 50) with no transform returns (50, 10).
    /// </summary>
    public (double longitude, double latitude) ToExport(double longitude, double latitude)
    {
        if (_transform is null)
        {
            return (latitude, longitude);
        }

        // Project to the layer CRS using (x, y) = (longitude, latitude), with no
        // swap before the transformation.
        var projected = _transform(longitude, latitude);

        // KML ordering: latitude (y), then longitude (x).
        return (projected.latitude, projected.longitude);
    }
}
