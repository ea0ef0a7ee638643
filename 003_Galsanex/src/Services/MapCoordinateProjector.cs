/*
 * Converts map points and geometries between WGS84 and the geographic coordinate system of the
 * active project. Two SpatialReferenceServices hold the two directions, and
 * InvalidateProjectCrsAsync rebuilds both from the project's SRID at construction, when a project
 * storage is initialized, and after a relevant sync. When the project's geographic CRS is itself
 * EPSG 4326, IsIdentity is set and every conversion returns its input unchanged. Subscribers learn
 * of a switch through ProjectionChanged.
 */
using DorneBex.DataSync; using Galsanex.Storage;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using Galsanex.Ioc;
using Galsanex.Model;

namespace Galsanex.Services;

public sealed class MapCoordinateProjector : IMapCoordinateProjector, IDisposable
{
    private readonly IProjectManager _projectManager;
    private readonly IApplication _application;
    private readonly ProjectStorageWrapper _projectStorage;
    private readonly ILogger<MapCoordinateProjector> _logger;

    /// <summary>
    /// Maps the project geographic CRS to WGS84; its SourceSrid also backs ProjectGeographicSrid.
    /// </summary>
    private readonly SpatialReferenceServices _toWgs84;
    /// <summary>
    /// The reverse direction, WGS84 to the project geographic CRS. Both services start as WGS84 to
    /// WGS84, so conversions do nothing before the first refresh.
    /// </summary>
    private readonly SpatialReferenceServices _fromWgs84;

    /// <summary>
    /// Starts true to match the WGS84-to-WGS84 setup in the constructor; while true, the transforms
    /// are bypassed and input instances are returned as they are.
    /// </summary>
    public bool IsIdentity { get; private set; } = true;

    public MapCoordinateProjector(ISpatialReferenceDirectory spatialReferenceDirectory, IProjectManager projectManager, IApplication application, ILoggerFactory loggerFactory)
    {
        _projectManager = projectManager;
        _application = application;
        _logger = loggerFactory.CreateLogger<MapCoordinateProjector>();
        _toWgs84 = new SpatialReferenceServices(spatialReferenceDirectory, new MicrosoftLoggerAdapter(loggerFactory.CreateLogger<SpatialReferenceServices>()));
        _fromWgs84 = new SpatialReferenceServices(spatialReferenceDirectory, new MicrosoftLoggerAdapter(loggerFactory.CreateLogger<SpatialReferenceServices>()));

        _toWgs84.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
        _toWgs84.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84);
        _fromWgs84.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
        _fromWgs84.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84);

        _projectManager.ActiveStorageInitialized += OnProjectInitialized;

        _projectStorage = ProjectStorageWrapper.Get(projectManager, application);
        _projectStorage.SyncCompleted += OnProjectSynchronized;

        // Not awaited, so IsIdentity stays true and points pass through unchanged until the lookup
        // completes. Failures are logged inside the method.
        InvalidateProjectCrsAsync();
    }

    // MARK: IMapCoordinateProjector

    public int? ProjectGeographicSrid => _toWgs84.SourceSrid;

    public Point2D? ToWgs84(Point2D? point)
    {
        if (point == null)
            return null;

        // A Point3D goes to the 3D overload so that its Z value and GnssPosition type survive.
        if (point is Point3D point3D)
            return ToWgs84(point3D);

        if (IsIdentity)
            return point;

        // Transform runs on a new copy, and that copy is what is returned, so the caller's point
        // is never handed to it.
        var transformed = new Point2D(point.X, point.Y);
        _toWgs84.Transform(transformed);
        return transformed;
    }

    public Point3D? ToWgs84(Point3D? point)
    {
        if (point == null)
            return null;

        // A GnssPosition already tagged with SRID 4326 is returned as it is, even when the project
        // CRS differs.
        if (IsIdentity || (point is GnssPosition gnssPosition && gnssPosition.Srid == 4326))
            return point;

        // A GnssPosition is copied with its own constructor, so the result keeps that type instead
        // of becoming a plain Point3D.
        var transformed = point switch
        {
            GnssPosition gnss => new GnssPosition(gnss),
            _ => new Point3D(point.X, point.Y, point.Z),
        };
        _toWgs84.Transform(transformed);
        return transformed;
    }

    public IGeometry? ToWgs84(IGeometry? geometry)
    {
        if (geometry == null || IsIdentity)
            return geometry;

        // Point3D is tested before Point2D because a Point3D is also a Point2D, and arms are
        // matched from top to bottom. Lines and polygon rings are rebuilt point by point; the
        // null-forgiving marks hold because a non-null point never maps to null.
        return geometry switch
        {
            Point3D p => ToWgs84(p),
            Point2D p => ToWgs84(p),
            Line3D l => new Line3D(l.Points.Select(ToWgs84!)),
            Line2D l => new Line2D(l.Points.Select(ToWgs84!).ToList()),
            Polygon3D p => new Polygon3D(p.Rings.Select(ring => (IList<Point3D>)ring.Select(ToWgs84!).ToList()!).ToList()!),
            Polygon2D p => new Polygon2D(p.Rings.Select(ring => (IList<Point2D>)ring.Select(ToWgs84!).ToList()!).ToList()!),
            _ => LogUnsupportedGeometry(geometry),
        };
    }

    /// <summary>
    /// The fallback arm of the geometry switch warns and hands the geometry back unconverted.
    /// </summary>
    private IGeometry LogUnsupportedGeometry(IGeometry geometry)
    {
        _logger.LogWarning("Unsupported geometry type for WGS84 projection: {Type}. Returning input unchanged.", geometry.GetType().Name);
        return geometry;
    }

    public Point2D? FromWgs84(Point2D? wgs84Point)
    {
        if (wgs84Point == null)
            return null;

        if (wgs84Point is Point3D point3D)
            return FromWgs84(point3D);

        if (IsIdentity)
            return wgs84Point;

        var transformed = new Point2D(wgs84Point.X, wgs84Point.Y);
        _fromWgs84.Transform(transformed);
        return transformed;
    }

    public Point3D? FromWgs84(Point3D? wgs84Point)
    {
        if (wgs84Point == null)
            return null;

        if (IsIdentity)
            return wgs84Point;

        // This always yields a plain Point3D, so a GnssPosition passed in comes back without its
        // GNSS type.
        var transformed = new Point3D(wgs84Point.X, wgs84Point.Y, wgs84Point.Z);
        _fromWgs84.Transform(transformed);
        return transformed;
    }

    public event EventHandler? ProjectionChanged;

    // MARK: Events

    private async void OnProjectInitialized(object? sender, LocalStorageInfoEventArgs e)
    {
        await e.HandleAsync(() => InvalidateProjectCrsAsync().AsTask());
    }

    private void OnProjectSynchronized(object? sender, SyncCompletedEventArgs e)
    {
        // A refresh runs only when the sync touched the galsanex_setting table.
        var hasSettingChanges = e.TableChanges.ContainsKey("galsanex_setting");
        if (!hasSettingChanges)
            return;

        // The refresh is registered as a handling task on the sync event and goes through the
        // UI-thread wrapper.
        e.AddHandlingTask(InvalidateProjectCrsOnUIAsync, true);
    }

    private async Task InvalidateProjectCrsOnUIAsync()
    {
        try
        {
            // Runs the refresh on the UI thread, so ProjectionChanged subscribers are called
            // there. The refresh logs its own errors, so this catch only sees failures of the
            // dispatch itself.
            await _application.InvokeOnUIAsync(async () => await InvalidateProjectCrsAsync());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to invalidate the project CRS after sync");
        }
    }

    public async ValueTask InvalidateProjectCrsAsync()
    {
        try
        {
            // With no active storage or no SRID, the code falls back to WGS84, which makes the
            // projector an identity.
            var projectSrid = _projectManager.ActiveStorage?.ProjectSrid;
            CoordinateSystem geographicCrs;
            if (projectSrid.HasValue)
            {
                // The project SRID may name a projected CRS. Only its geographic base is used, so
                // the conversions stay between geographic coordinate systems.
                var projectCrs = await _toWgs84.Directory.LookupCoordinateSystem(projectSrid.Value, SpatialReferenceAuthority.Epsg);
                geographicCrs = projectCrs.GetGeographicCrs()!;
            }
            else
            {
                geographicCrs = SpatialReferenceDirectory.Wgs84;
            }

            var isIdentity = geographicCrs.AuthorityCode == 4326;
            // This is computed before the services are updated. Example: when the projector was an
            // identity with source 4326 and the new geographic code is 4258, isIdentity is false
            // and didChange is true, so ProjectionChanged fires. A repeat refresh with 4258 then
            // gives didChange false.
            var didChange = isIdentity != IsIdentity || _toWgs84.SourceSrid != geographicCrs.AuthorityCode;

            // Both services are reset on every successful refresh, whether or not anything
            // changed.
            _toWgs84.UpdateSourceSrid(geographicCrs);
            _toWgs84.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84);
            _fromWgs84.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
            _fromWgs84.UpdateTargetSrid(geographicCrs);
            IsIdentity = isIdentity;

            if (didChange)
            {
                _logger.LogInformation("Map projection updated. Project geographic CRS '{Name}' (SRID: {Srid}); identity={Identity}",
                    geographicCrs.Name, geographicCrs.AuthorityCode, isIdentity);
                ProjectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            // A failing lookup throws before the services are touched, so the previous transforms
            // and IsIdentity stay in effect.
            _logger.LogError(ex, "Failed to update map coordinate projector for active project");
        }
    }

    /// <summary>
    /// Detaches both handlers that the constructor registered.
    /// </summary>
    public void Dispose()
    {
        _projectManager.ActiveStorageInitialized -= OnProjectInitialized;
        _projectStorage.SyncCompleted -= OnProjectSynchronized;
    }
}
