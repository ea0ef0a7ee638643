using System;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;

namespace Galsanex.Services;

/// <summary>
/// Translates coordinates between the current project's native / display
/// CRS (anything the user has configured in the project's coordinate
/// system settings) and WGS84 lat/lon.
/// </summary>
public interface IMapCoordinateProjector
{
    /// <summary>
    /// True when no conversion is needed. Callers can skip the per-point
    /// callback entirely and pass coordinates through unchanged.
    /// </summary>
    bool IsIdentity { get; }

    /// <summary>
    /// The SRID of the project's CRS when it is geographic;
    /// <see langword="null"/> for projected CRSes.
    /// </summary>
    int? ProjectGeographicSrid { get; }

    /// <summary>
    /// IsIdentity being true means these conversions return coordinates unchanged.
    /// </summary>
    Point2D ToWgs84(Point2D point);
    Point3D ToWgs84(Point3D point);
    IGeometry ToWgs84(IGeometry geometry);

    Point2D FromWgs84(Point2D wgs84Point);
    Point3D FromWgs84(Point3D wgs84Point);

    /// <summary>
    /// Raised whenever the current project's native CRS or datum
    /// preference changes.
    /// </summary>
    event EventHandler? ProjectionChanged;
}
