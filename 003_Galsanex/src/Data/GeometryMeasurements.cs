using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text;
using DorneBex.Core.Units;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.Gis; using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Gis.Units;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;
using Unit = DorneBex.Core.Units.Unit;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Properties;

namespace Galsanex.Data;

/// <summary>
/// Provides geometry measurement utilities, such as calculating area and length for various geometry types.
/// </summary>
/// <remarks>This class implements the IGeometryMeasurements interface and supports geometry types including
/// polygons, lines, and points. It leverages NetTopologySuite for geometry calculations and ProjNet for spatial
/// reference transformations. Use this class to obtain display values, area, and length measurements in different unit
/// systems as configured in the application settings.</remarks>
/// <remarks>
/// Initializes a new instance of the GeometryMeasurements class with the specified spatial reference directory,
/// application settings, and project manager.
/// </remarks>
/// <remarks>This constructor sets up spatial reference and coordinate system services, initializes logging,
/// and subscribes to relevant application events. All measurement calculations rely on the coordinate system and
/// display settings defined in the provided application settings instance. The project manager is used to monitor
/// changes to the active storage and ensure consistent spatial transformations.</remarks>
public partial class GeometryMeasurements : IGeometryMeasurements, IDisposable
{
    #region Static Fields

    internal static LinearUnit Meter { get; } = LinearUnit.Metre;

    internal static LinearUnit Foot { get; } = LinearUnit.Foot;

    internal static LinearUnit UsFoot { get; } = LinearUnit.USSurveyFoot;

    internal static AngularUnit Degrees { get; } = AngularUnit.Degrees;

    private static readonly ObjectPool<StringBuilder> DisplayTextBuilderPool =
        new DefaultObjectPoolProvider().CreateStringBuilderPool();
    #endregion

    #region Fields

    private readonly IAppSettings _settings;
    private readonly IDisposable _settingsSubscription;
    private readonly IProjectManager _projectManager;
    #endregion

    #region Constructors

    public GeometryMeasurements(
        ISpatialReferenceDirectory spatialReferenceDirectory,
        IAppSettings settings,
        IProjectManager projectManager,
        ILoggerFactory loggerFactory)
    {
        SpatialServices = new SpatialReferenceServices(spatialReferenceDirectory,
            new MicrosoftLoggerAdapter(loggerFactory.CreateLogger<SpatialReferenceServices>()));
        Logger = loggerFactory.CreateLogger<GeometryMeasurements>();
        _settings = settings;
        _projectManager = projectManager;

        _projectManager.ActiveStorageInitialized += OnActiveStorageChanged;
        _settingsSubscription = settings.OnSettingChanged(s => s.CoordinateSystemSettings,
            async s => await OnCoordinateSystemSettingsChanged(s));
    }
    #endregion

    #region Properties

    public ILogger Logger { get; }

    public SpatialReferenceServices SpatialServices { get; }
    #endregion

    #region Destructors

    public void Dispose()
    {
        // Both subscriptions are released so this instance stops reacting to settings and project
        // changes after disposal.
        _settingsSubscription.Dispose();
        _projectManager.ActiveStorageInitialized -= OnActiveStorageChanged;
    }
    #endregion

    #region IGeometryMeasurements Members

    /// <summary>
    /// Returns a display-friendly string representation of the specified geometry.
    /// </summary>
    /// <remarks>The format of the returned string depends on the geometry type and the specified display
    /// options. For point geometries, the coordinates are formatted according to the provided display options. If the
    /// geometry is null, the method returns null. For unsupported geometry types, an error is logged and null is
    /// returned.</remarks>
    /// <param name="geometry">The geometry object to be converted to a display value. Can be a point, line, polygon, or another supported
    /// geometry type.</param>
    /// <param name="displayOptions">A set of options that control how coordinates and other geometry properties are formatted in the resulting
    /// string. If not specified, all available display options are used.</param>
    /// <returns>A string that represents the geometry in a human-readable format, or null if the geometry is null or if the
    /// geometry type is not supported.</returns>
    public string? GetDisplayValue(IGeometry? geometry,
        GeometryDisplayOptions displayOptions = GeometryDisplayOptions.Default)
    {
        // None is treated as All so callers never get an empty string for a valid geometry.
        if (displayOptions == GeometryDisplayOptions.None)
        {
            displayOptions = GeometryDisplayOptions.Default;
        }

        switch (geometry)
        {
            case null:
                return null;
            case Polygon3D polygon3D:
                return polygon3D.GetPolygonDisplayValue(_settings, this);
            case Polygon2D polygon2D:
                return polygon2D.GetPolygonDisplayValue(_settings, this);
            case Line2D line2D:
                // Only the text part of the line display result is returned here.
                return line2D.Points.ToList().GetLineDisplayValue(_settings, this).Item1;
            case Line3D line3D:
                return line3D.Points.GetLineDisplayValue(_settings, this).Item1;
            case Point2D point2D:
                return this.ToDisplayCoordinate(point2D, displayOptions);
            default:
                Logger.LogError("Cannot convert geometry of type {GeometryType} to a display value", geometry.GetType());
                return null;
        }
    }

    public static Geometry? ToGeometry(IGeometry geometry,
        Func<Point2D, Coordinate> toCoordinate)
    {
        switch (geometry)
        {
            case Line2D line2D:
                // A LineString needs at least two points, so a null or single-point line yields
                // null.
                if (line2D.Points?.Count > 1)
                {
                    return new LineString(line2D.Points.Select(toCoordinate).ToArray());
                }

                break;
            case Line3D line3D:
                if (line3D.Points?.Length > 1)
                {
                    return new LineString(line3D.Points.Select(toCoordinate).ToArray());
                }

                break;
            case Point2D point2D:
                // Points are not passed through toCoordinate, so they keep their source
                // coordinates without transformation.
                return new Point(point2D.X, point2D.Y);
            case Polygon2D polygon2D:
                List<Coordinate> coordinates2D = polygon2D.Rings[0].Select(toCoordinate).ToList();
                // NetTopologySuite rings must be closed, so the first point is appended when the
                // ring is open; an already closed ring is left as is.
                if (coordinates2D.Count > 0 && !coordinates2D.First().Equals(coordinates2D.Last()))
                {
                    coordinates2D.Add(coordinates2D.First());
                }

                // A valid LinearRing needs at least four coordinates including the closing one, so
                // a triangle needs three distinct points; fewer yields null instead of an
                // exception.
                return coordinates2D.Count < 4
                    ? null
                    : new Polygon(new LinearRing(coordinates2D.ToArray()));
            case Polygon3D polygon3D:
                List<Coordinate> coordinates3D = polygon3D.Rings[0].Select(toCoordinate).ToList();
                if (coordinates3D.Count > 0 && !coordinates3D.First().Equals(coordinates3D.Last()))
                {
                    coordinates3D.Add(coordinates3D.First());
                }

                return coordinates3D.Count < 4 ? null : new Polygon(new LinearRing(coordinates3D.ToArray()));
        }

        return null;
    }

    /// <summary>
    /// Converts a point or coordinate to a human-readable string representation, applying display formatting according
    /// to the specified options.
    /// </summary>
    /// <remarks>The actual coordinate system and units used for display formatting depend on the settings
    /// configured in the application. For projected coordinate systems, UTM formatting is automatically applied when
    /// required.</remarks>
    /// <typeparam name="T">The type of point or coordinate to convert. Must derive from Point2D.</typeparam>
    /// <param name="point2D">The point or coordinate instance to format for display.</param>
    /// <param name="displayOptions">A value that specifies which coordinate components to include. If set to None,
    /// all options are used.</param>
    /// <returns>A string containing the formatted representation of the point or coordinate, based on the current application
    /// settings and the specified display options.</returns>
    public string ToDisplayCoordinate<T>(T point2D, GeometryDisplayOptions displayOptions = GeometryDisplayOptions.Default)
        where T : Point2D
    {
        // None is treated as All, matching GetDisplayValue, so an empty option set never yields an
        // empty coordinate string.
        if (displayOptions == GeometryDisplayOptions.None)
        {
            displayOptions = GeometryDisplayOptions.Default;
        }

        // Builders are pooled because this runs for every displayed point; the finally block
        // returns the builder even when formatting throws, and the result is copied out with
        // ToString before the builder goes back.
        StringBuilder displayValueBuilder = DisplayTextBuilderPool.Get();
        try
        {
            // Missing settings are treated as None, which uses the current spatial reference
            // display.
            CoordinateSystemType displayCoordinateSystem =
                _settings.CoordinateSystemSettings?.DisplayCoordinateSystem ?? CoordinateSystemType.None;
            if (displayCoordinateSystem == CoordinateSystemType.Utm)
            {
                ConvertToDisplayUtm(point2D, displayOptions, displayValueBuilder);
            }
            else
            {
                ToCurrentSpatialReferenceDisplay(point2D, displayOptions, displayValueBuilder);
            }

            return displayValueBuilder.ToString();
        }
        finally
        {
            DisplayTextBuilderPool.Return(displayValueBuilder);
        }
    }

    public Geometry? ToGeometry(IGeometry geometry)
    {
        return ToGeometry(geometry, ToCoordinate);
    }
    #endregion

    #region Members

    /// <summary>
    /// Updates the coordinate system settings for the spatial services based on the provided configuration.
    /// </summary>
    /// <remarks>The source CRS is first updated to match the current project. The display CRS then follows the
    /// specified settings: the project's CRS (or WGS84 when the project has none), WGS84 for UTM display, or a
    /// specific SRID. If no settings are provided or the type is unexpected, an error is logged and the display CRS is
    /// left unchanged.</remarks>
    /// <param name="settings">An object containing the coordinate system preferences, including the desired display coordinate system
    /// and, when applicable, the display SRID.</param>
    /// <returns>A task that represents the asynchronous update operation.</returns>
    public async Task UpdateSettings(CoordinateSystemSettings? settings)
    {
        // The source CRS is refreshed first so the display CRS chosen below is paired with the
        // current project's system.
        CoordinateSystem? system = await SpatialServices.UpdateSourceCrsToMatchProject(_projectManager.ActiveStorage);
        switch (settings?.DisplayCoordinateSystem)
        {
            // A null settings object falls through to the default branch, since a null type
            // matches no case.
            case CoordinateSystemType.None:
                if (system != null)
                {
                    Logger.LogInformation("Updated display CRS to {0}", system.Name);
                    SpatialServices.UpdateTargetSrid(system);
                }
                else
                {
                    // With no active project, falling back to WGS84 is expected and not worth a
                    // warning.
                    if (_projectManager.ActiveStorage != null)
                    {
                        Logger.LogWarning("Project SRID not set. Defaulting to WGS84");
                    }

                    SpatialServices.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84);
                }

                break;
            case CoordinateSystemType.Utm:
                // UTM display targets WGS84 here because each point's UTM zone is picked
                // later, at formatting time.
                SpatialServices.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84);
                break;
            case CoordinateSystemType.Srid:
                // A null SRID leaves the target unchanged, and an unchanged SRID skips the lookup
                // and transformation rebuild.
                if (settings.DisplaySrid is not null && settings.DisplaySrid != SpatialServices.TargetSrid)
                {
                    Logger.LogDebug(
                        $"Updating Target SRID to {settings.DisplaySrid} for displayed coordinates and measurements");
                    await SpatialServices.UpdateTargetSrid(settings.DisplaySrid.Value).ConfigureAwait(false);
                }

                break;
            default:
                Logger.LogError($"Unexpected coordinate system type {settings?.DisplayCoordinateSystem}");
                break;
        }
    }

    private static IReadOnlyList<Point2D> GetOuterRing(Polygon3D polygon3D)
    {
        // The outer ring is used as is when it already exposes a read-only list, and is copied
        // only otherwise.
        return polygon3D.Rings[0] as IReadOnlyList<Point2D> ?? [..polygon3D.Rings[0]];
    }

    private static IReadOnlyList<Point2D> GetOuterRing(Polygon2D polygon2D)
    {
        return polygon2D.Rings[0] as IReadOnlyList<Point2D> ?? [..polygon2D.Rings[0]];
    }

    private static Unit ToUnit(IUnit crsUnits)
    {
        Unit unit;
        // Units are matched by authority code rather than by instance, so an equal unit from
        // another source still maps to the built-in meter or feet; any other unit, including US
        // survey feet, gets wrapped.
        if (crsUnits.AuthorityCode == Meter.AuthorityCode)
        {
            unit = Unit.Meter;
        }
        else if (crsUnits.AuthorityCode == Foot.AuthorityCode)
        {
            unit = Unit.Feet;
        }
        else
        {
            unit = new ProjUnitWrapper(crsUnits);
        }

        return unit;
    }

    #region Events

    /// <summary>
    /// async void is needed to fit the event signature; the work goes through HandleAsync so the
    /// event source can observe completion.
    /// </summary>
    private async void OnActiveStorageChanged(object? sender, AsyncEventArgs e)
    {
        Logger.LogDebug("Invalidating spatial transformation after project changed");
        await e.HandleAsync(async () => await UpdateSettings(_settings.CoordinateSystemSettings));
    }

    private async Task OnCoordinateSystemSettingsChanged(CoordinateSystemSettings? settings)
    {
        Logger.LogDebug("Invalidating spatial transformation after settings changed");
        await UpdateSettings(settings);
    }
    #endregion

    #region Geometry Calculations

    private void ConvertToDisplayUtm(Point2D point2D, GeometryDisplayOptions displayOptions,
        StringBuilder displayValueBuilder)
    {
        // The UTM zone is chosen per point from its own coordinates, so two points of one geometry
        // may be shown in different zones; the Y sign picks the hemisphere, so Y is read as
        // latitude here.
        var (autoUtm, utmZone) = GetUtmSystem(point2D);
        CoordinateSystem system = SpatialServices.ToSystem;
        // The target CRS is swapped to the point's UTM zone only for this call; the finally block
        // restores the previous system so later conversions keep the configured display CRS, even
        // if formatting throws.
        SpatialServices.UpdateTargetSrid(autoUtm);
        try
        {
            if (displayOptions.HasFlag(GeometryDisplayOptions.IncludeZone))
            {
                displayValueBuilder.AppendFormat("{0},", utmZone);
            }

            ToCurrentSpatialReferenceDisplay(point2D, displayOptions, displayValueBuilder);
        }
        finally
        {
            SpatialServices.UpdateTargetSrid(system);
        }
    }

    private ProjectedCoordinateSystem? GetAutoUtmSystem(IGeometry geometry)
    {
        // An auto UTM system applies only when UTM display is selected; otherwise null tells
        // callers to use the configured target CRS.
        if (_settings.CoordinateSystemSettings?.DisplayCoordinateSystem != CoordinateSystemType.Utm)
        {
            return null;
        }

        Point2D? referencePoint = GetReferencePoint(geometry);
        if (referencePoint == null)
        {
            return null;
        }

        var (autoUtm, _) = GetUtmSystem(referencePoint);
        return autoUtm;
    }

    private static (ProjectedCoordinateSystem system, string utmZone) GetUtmSystem(Point2D point)
    {
        int utmZone = SpatialReferenceServices.GetUtmZone(point).Item1;
        bool isNorth = point.Y >= 0;
        // Clamping keeps the zone inside the 1 to 60 range the UTM factory accepts, so an edge
        // longitude yields zone 1 or 60 instead of failing.
        utmZone = Math.Clamp(utmZone, 1, 60);
        ProjectedCoordinateSystem autoUtm = ProjectedCoordinateSystem.WGS84_UTM(utmZone, isNorth);
        // The label joins zone and hemisphere, for example zone 12 with Y of 40 gives "12N", and Y
        // of -33 in zone 56 gives "56S"; a Y of exactly 0 counts as north.
        return (autoUtm, $"{utmZone}{(isNorth ? 'N' : 'S')}");
    }

    /// <summary>
    /// Transforms every coordinate of <paramref name="geometry"/> in place; heights are kept as they
    /// are.
    /// </summary>
    public static void CoordinateTransformGeometry(Geometry geometry,
        ProjNet.CoordinateSystems.Transformations.ICoordinateTransformation transform)
    {
        geometry.Apply(new Export.CoordinateSequenceTransformer(c =>
        {
            var (x, y) = transform.MathTransform.Transform(c.X, c.Y);
            return (x, y, c.Z);
        }));
        geometry.GeometryChanged();
    }

    private static Point2D? GetReferencePoint(IGeometry geometry)
    {
        return geometry switch
        {
            Point2D point2D => point2D,
            Line2D line2D => line2D.Points?.Count > 0 ? line2D.Points[0] : null,
            Line3D line3D => line3D.Points?.Length > 0 ? line3D.Points[0] : null,
            Polygon2D polygon2D => polygon2D.Rings?.Count > 0 && polygon2D.Rings[0]?.Count > 0
                ? polygon2D.Rings[0][0]
                : null,
            Polygon3D polygon3D => polygon3D.Rings?.Count > 0 && polygon3D.Rings[0]?.Count > 0
                ? polygon3D.Rings[0][0]
                : null,
            _ => null
        };
    }

    /// <summary>
    /// Length in metres, measured in the UTM zone of the geometry's first point; null for a
    /// geometry without points.
    /// </summary>
    public GeoDistance? GetLength(IGeometry geometry)
    {
        Point2D? referencePoint = GetReferencePoint(geometry);
        if (referencePoint == null)
        {
            return null;
        }

        var (system, _) = GetUtmSystem(referencePoint);
        return GetProjectedLength(geometry, system, p => ToCoordinate(p, system));
    }

    /// <summary>
    /// Area in square metres, measured like <see cref="GetLength"/>.
    /// </summary>
    public Area? GetArea(IGeometry geometry)
    {
        Point2D? referencePoint = GetReferencePoint(geometry);
        if (referencePoint == null)
        {
            return null;
        }

        var (system, _) = GetUtmSystem(referencePoint);
        return GetProjectedArea(geometry, system, p => ToCoordinate(p, system));
    }

    private static Area? GetProjectedArea(IGeometry geometry, ProjectedCoordinateSystem projected,
        Func<Point2D, Coordinate> toCoordinate)
    {
        Geometry? metric = ToGeometry(geometry, toCoordinate);
        if (metric == null)
        {
            return null;
        }

        double metersPerUnit = projected.LinearUnit.MetersPerUnit;
        // Area scales with the square of the unit length, so for a CRS in US survey feet (about
        // 0.3048006 m per unit) 1000 square units become about 92.9 square meters.
        return new Area(metric.Area * metersPerUnit * metersPerUnit);
    }

    private static GeoDistance? GetProjectedLength(IGeometry geometry, ProjectedCoordinateSystem projected,
        Func<Point2D, Coordinate> toCoordinate)
    {
        Geometry? metric = ToGeometry(geometry, toCoordinate);
        // Length scales linearly with the unit, so 1000 units in feet become 304.8 meters.
        return metric == null ? null : new GeoDistance(metric.Length * projected.LinearUnit.MetersPerUnit);
    }

    private Coordinate ToCoordinate(Point2D p, CoordinateSystem toSystem)
    {
        var point = new Point2D(p.X, p.Y);
        SpatialServices.Transform(point, SpatialServices.FromSystem, toSystem);
        // A Point3D keeps its Z untouched, since only X and Y pass through the transform.
        return p is Point3D point3D ? new CoordinateZ(point.X, point.Y) { Z = point3D.Z } : new Coordinate(point.X, point.Y);
    }

    private Coordinate ToCoordinate(Point3D p)
    {
        (double x, double y) = SpatialServices.Transform(p.X, p.Y);
        return new CoordinateZ(x, y) { Z = p.Z };
    }

    private Coordinate ToCoordinate(Point2D p)
    {
        switch (p)
        {
            case Point3D point3D:
                return ToCoordinate(point3D);
            default:
            {
                (double x, double y) = SpatialServices.Transform(p.X, p.Y);
                return new Coordinate(x, y);
            }
        }
    }
    #endregion

    #region Formatted Coordinate Display

    /// <summary>
    /// Appends the point in the current target system: latitude and longitude in the angular
    /// format of the settings when the target is geographic, else northing and easting in the
    /// app's length unit; then the height of a 3D point in the app's length unit. Axis 1 is the
    /// latitude or northing, axis 2 the longitude or easting. The options pick the parts, their
    /// labels and units, and whether each part goes on its own line.
    /// </summary>
    private void ToCurrentSpatialReferenceDisplay(Point2D point2D, GeometryDisplayOptions displayOptions,
        StringBuilder displayValueBuilder)
    {
        var separator = displayOptions.HasFlag(GeometryDisplayOptions.IncludeLineBreaks) ? Environment.NewLine : ", ";
        var labels = displayOptions.HasFlag(GeometryDisplayOptions.IncludeAxisLabel);
        var metric = _settings.UnitSystem == UnitSystem.Metric;
        var unitText = displayOptions.HasFlag(GeometryDisplayOptions.IncludeUnits) ? (metric ? " m" : " ft") : string.Empty;
        var parts = new List<string>(3);

        var (x, y, height, unit, _) = TransformCoordinateToAppUnits(point2D, SpatialServices, _settings);
        if (unit is not null)
        {
            if (displayOptions.HasFlag(GeometryDisplayOptions.IncludeAxis1))
            {
                parts.Add($"{(labels ? StringResources.Northing + ": " : string.Empty)}{ToDisplayValue<Point2D>(y)}{unitText}");
            }

            if (displayOptions.HasFlag(GeometryDisplayOptions.IncludeAxis2))
            {
                parts.Add($"{(labels ? StringResources.Easting + ": " : string.Empty)}{ToDisplayValue<Point2D>(x)}{unitText}");
            }
        }
        else
        {
            var format = _settings.CoordinateSystemSettings?.AngularCoordinateFormat ?? GeographicPositionFormat.DecimalDegree;
            if (displayOptions.HasFlag(GeometryDisplayOptions.IncludeAxis1))
            {
                parts.Add($"{(labels ? StringResources.Latitude + ": " : string.Empty)}{ToAngleDisplay(y, format, 'N', 'S')}");
            }

            if (displayOptions.HasFlag(GeometryDisplayOptions.IncludeAxis2))
            {
                parts.Add($"{(labels ? StringResources.Longitude + ": " : string.Empty)}{ToAngleDisplay(x, format, 'E', 'W')}");
            }

            // A geographic target leaves the height in metres.
            height = metric || double.IsNaN(height) ? height : UnitConverter.ConvertValue(height, Unit.Meter, Unit.Feet);
        }

        if (displayOptions.HasFlag(GeometryDisplayOptions.IncludeElevation) && point2D is Point3D && !double.IsNaN(height))
        {
            parts.Add($"{(labels ? "Elevation: " : string.Empty)}{ToDisplayValue<Point3D>(height)}{unitText}");
        }

        displayValueBuilder.AppendJoin(separator, parts);
    }

    /// <summary>
    /// Decimal degrees with seven decimals and a sign (-33.8688000°), or degrees and decimal minutes
    /// with a hemisphere letter (33° 52.1280' S).
    /// </summary>
    private static string ToAngleDisplay(double degrees, GeographicPositionFormat format, char positive, char negative)
    {
        if (format == GeographicPositionFormat.DecimalDegree)
        {
            return $"{degrees:0.0000000}°";
        }

        var absolute = Math.Abs(degrees);
        var whole = Math.Floor(absolute);
        return $"{whole:0}° {(absolute - whole) * 60:0.0000}' {(degrees < 0 ? negative : positive)}";
    }

    private string ToDisplayValue<T>(double value)
        where T : Point2D
    {
        // Non-metric unit systems show three decimals and metric shows two, so 12.34567 shows as
        // "12.346" and "12.35", and trailing zeros are dropped.
        return value.ToString(_settings.UnitSystem != UnitSystem.Metric ? "0.###" : "0.##");
    }
    #endregion
    #endregion

    /// <summary>
    /// Transforms the coordinate with the services (project CRS to display CRS). On a linear
    /// system the ordinates and height are converted from the system's unit (coordinateUnit) to
    /// the app's length unit (unit); on a geographic system both units are null and the degrees
    /// are returned as they are. A missing Z is passed as NaN.
    /// </summary>
    public static (double ordinate1, double ordinate2, double height, Unit? unit, Unit? coordinateUnit) TransformCoordinateToAppUnits(
        Point2D coordinate, SpatialReferenceServices services, IAppSettings settings)
    {
        var (x, y, z) = services.Transform(coordinate.X, coordinate.Y, (coordinate as Point3D)?.Z ?? double.NaN);
        if (services.ToSystem is null or GeographicCoordinateSystem)
        {
            return (x, y, z, null, null);
        }

        Unit coordinateUnit = ToUnit(services.ToSystem.GetUnits(0));
        Unit unit = settings.UnitSystem.GetLengthUnit();
        if (coordinateUnit == unit)
        {
            return (x, y, z, unit, coordinateUnit);
        }

        return (UnitConverter.ConvertValue(x, coordinateUnit, unit),
            UnitConverter.ConvertValue(y, coordinateUnit, unit),
            UnitConverter.ConvertValue(z, coordinateUnit, unit),
            unit,
            coordinateUnit);
    }
}
