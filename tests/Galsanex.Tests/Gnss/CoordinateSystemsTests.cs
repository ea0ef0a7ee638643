/*
 * Tests coordinate reference handling against an in-memory store of coordinate systems.
 * SpatialReferenceDirectory resolves SRIDs from systems it already holds first and then from the
 * cache. SpatialReferenceServices uses the directory to set source and target systems and
 * transforms raw coordinates or whole positions. UpdateTargetSrid or UpdateSourceSrid must be
 * awaited before Transform. The file also covers UTM zone naming, the two coordinate-system
 * comparers, and spherical versus ellipsoidal distances on Point2D and Point3D.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.CoordinateSystems;
using GARRINIX.Geometry;
using ProjNet.CoordinateSystems;
using Xunit;

namespace Galsanex.Tests.Gnss;

public class CoordinateSystemsTests
{
    /// <summary>
    /// Well-known text parsed with ProjNet's CoordinateSystemFactory and seeded into the cache
    /// under SRID 32633.
    /// </summary>
    private const string Utm33NorthWkt =
        "PROJCS[\"WGS 84 / UTM zone 33N\",GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563,AUTHORITY[\"EPSG\",\"7030\"]],AUTHORITY[\"EPSG\",\"6326\"]],PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"degree\",0.0174532925199433,AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4326\"]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",15],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1,AUTHORITY[\"EPSG\",\"9001\"]],AXIS[\"Easting\",EAST],AXIS[\"Northing\",NORTH],AUTHORITY[\"EPSG\",\"32633\"]]";

    [Fact]
    public async Task Transforms_from_the_seeded_WGS84_to_a_cached_UTM_system()
    {
        var cache = new InMemoryCoordinateSystemsCache();
        // Seeding the cache lets UpdateTargetSrid find SRID 32633 without any other source.
        cache.Systems[32633] = new CoordinateSystemFactory().CreateFromWkt(Utm33NorthWkt);
        var services = new SpatialReferenceServices(new SpatialReferenceDirectory(cache, new TestLogger()), new TestLogger());

        await services.UpdateTargetSrid(32633);
        // On the central meridian at the equator: the false easting, zero northing.
        var (x, y) = services.Transform(15.0, 0.0);

        Assert.Equal(500000, x, 3);
        Assert.Equal(0, y, 3);
        // The zone number is floor((15.5 + 180) / 6) + 1 = floor(32.58) + 1 = 33, and a northern
        // latitude gives the N suffix.
        Assert.Equal((33, "33N"), SpatialReferenceServices.GetUtmZone(new Point2D(15.5, 48.2)));
        // Longitude 14.0 also falls in zone 33, and a latitude just below zero gives the S suffix.
        Assert.Equal("33S", SpatialReferenceServices.GetUtmZone(new Point2D(14.0, -0.1)).utmGridSquare);
    }

    [Fact]
    public async Task Seeded_systems_need_no_cache_and_unknown_low_ids_are_not_fetched()
    {
        var cache = new InMemoryCoordinateSystemsCache();
        var directory = new SpatialReferenceDirectory(cache, new TestLogger());

        // NAD83 is resolved without the cache: the LookedUp assertion below shows that only 999
        // reached it.
        var nad83 = await directory.LookupCoordinateSystem(SpatialReferenceDirectory.Nad83Srid);
        var missing = await directory.LookupCoordinateSystem(999);

        Assert.Equal("NAD83", nad83!.Name);
        Assert.Null(missing);
        Assert.Equal(new long[] { 999 }, cache.LookedUp);
    }

    [Fact]
    public async Task A_transformed_position_keeps_its_source_srid_and_heights_can_be_preserved()
    {
        var cache = new InMemoryCoordinateSystemsCache();
        cache.Systems[32633] = new CoordinateSystemFactory().CreateFromWkt(Utm33NorthWkt);
        var services = new SpatialReferenceServices(new SpatialReferenceDirectory(cache, new TestLogger()), new TestLogger());
        await services.UpdateTargetSrid(32633);

        // The longitude is the second argument, which is why X comes out as the 500000 m false
        // easting.
        var position = new GARRINIX.Positioning.GnssPosition(0.0, 15.0, 100.0) { Srid = 4326 };
        // Transform rewrites the position in place. Srid becomes the target, and SourceSrid keeps
        // the SRID the position had before.
        services.Transform(position);

        Assert.Equal(500000, position.X, 3);
        Assert.Equal(32633, position.Srid);
        Assert.Equal(4326, position.SourceSrid);

        // Geographic to geocentric moves the third ordinate far from the height, unless heights
        // are preserved.
        await services.UpdateTargetSrid(SpatialReferenceDirectory.Itrf2000Srid);
        Assert.NotEqual(100.0, services.Transform(15.0, 0.0, 100.0).newZ, 3);
        services.PreserveHeightsOnDatumShift = true;
        Assert.Equal(100.0, services.Transform(15.0, 0.0, 100.0).newZ, 3);
    }

    [Fact]
    public async Task A_position_is_transformed_from_its_own_srid_when_the_source_srid_differs()
    {
        var cache = new InMemoryCoordinateSystemsCache();
        cache.Systems[32633] = new CoordinateSystemFactory().CreateFromWkt(Utm33NorthWkt);
        var services = new SpatialReferenceServices(new SpatialReferenceDirectory(cache, new TestLogger()), new TestLogger());
        // The services' source SRID is UTM 33N, but the position below carries 4326, and that SRID
        // is the one used.
        await services.UpdateSourceSrid(32633);
        await services.UpdateTargetSrid(SpatialReferenceDirectory.WebMercatorSrid);

        var position = new GARRINIX.Positioning.GnssPosition(0.0, 15.0, 100.0) { Srid = 4326 };
        services.Transform(position);

        // 15 degrees east on the equator in Web Mercator, converted from WGS 84, not from UTM 33N.
        Assert.Equal(1669792.36, position.X, 2);
        Assert.Equal(0, position.Y, 2);
        Assert.Equal(SpatialReferenceDirectory.WebMercatorSrid, position.Srid);
        Assert.Equal(4326, position.SourceSrid);
    }

    [Fact]
    public void Comparers_collapse_shared_geographic_systems_and_equal_authority_codes()
    {
        var utm10 = ProjectedCoordinateSystem.WGS84_UTM(10, true);
        var utm33 = ProjectedCoordinateSystem.WGS84_UTM(33, true);

        // All three geographic systems are WGS 84, so this comparer treats them as one.
        var geographic = new[] { utm10.GeographicCoordinateSystem, utm33.GeographicCoordinateSystem, GeographicCoordinateSystem.WGS84 }
            .Distinct(new GeographicCoordinateSystemComparer()).ToList();
        // Two separately built UTM 10 systems share an authority code and collapse. Distinct keeps
        // the first of each, in order.
        var systems = new CoordinateSystem[] { utm10, ProjectedCoordinateSystem.WGS84_UTM(10, true), utm33 }
            .Distinct(CoordinateSystemComparer.Instance).ToList();

        Assert.Single(geographic);
        Assert.Equal(new[] { utm10, utm33 }, systems);
    }

    [Fact]
    public void Great_circle_distance_bearing_and_point_in_polygon()
    {
        var equatorStart = new Point2D(0, 0);
        var oneDegreeEast = new Point2D(1, 0);
        var oneDegreeNorth = new Point2D(0, 1);

        // One degree of arc on the sphere of the equatorial radius.
        Assert.Equal(111319.49, equatorStart.GetDistance(oneDegreeEast).Meters, 1);
        // A bearing is measured clockwise from north: due east is 90 and due north is 0.
        Assert.Equal(90, equatorStart.GetBearing(oneDegreeEast), 6);
        Assert.Equal(0, equatorStart.GetBearing(oneDegreeNorth), 6);

        var square = new Polygon2D(new List<Point2D> { new(0, 0), new(2, 0), new(2, 2), new(0, 2) });
        Assert.True(square.Contains(new Point2D(1, 1)));
        Assert.False(square.Contains(new Point2D(3, 1)));
        // A point on an edge counts as inside.
        Assert.True(square.Contains(new Point2D(2, 1)));
    }

    [Fact]
    public void Ellipsoidal_distance_is_used_between_points_with_heights()
    {
        var a = new Point3D(0, 0, 100);
        var b = new Point3D(1, 0, 100);

        // The WGS 84 ellipsoid is flatter than the sphere of the equatorial radius, but along the
        // equator both give the same arc.
        Assert.Equal(111319.49, a.DistanceTo(b).Meters, 1);
        // At the equator the meridian's radius of curvature is a(1 − e²), about 6335439 m, so one
        // degree north is only about 110574 m.
        Assert.Equal(110574.39, new Point3D(0, 0, 0).DistanceTo(new Point3D(0, 1, 0)).Meters, 0);
    }

    /// <summary>
    /// Test helper: the local coordinate system store, held in memory.
    /// </summary>
    private sealed class InMemoryCoordinateSystemsCache : ICoordinateSystemsCache
    {
        /// <summary>
        /// Systems are keyed by SRID. A test fills this map directly to seed systems, and Add
        /// writes to it as well.
        /// </summary>
        public Dictionary<long, CoordinateSystem> Systems { get; } = new();
        /// <summary>
        /// Every Lookup call is recorded here, hits and misses alike, so tests can tell which SRIDs
        /// reached the cache.
        /// </summary>
        public List<long> LookedUp { get; } = new();

        public Task Add(IInfo coordinateSystem, int srid)
        {
            // The cast throws if the given IInfo is not a CoordinateSystem.
            Systems[srid] = (CoordinateSystem)coordinateSystem;
            return Task.CompletedTask;
        }

        public Task<CoordinateSystem?> Lookup(long srid, bool markAsRecent = false)
        {
            LookedUp.Add(srid);
            // An unknown SRID yields null rather than an exception.
            return Task.FromResult(Systems.TryGetValue(srid, out var system) ? system : null);
        }

        public Task<IEnumerable<CoordinateSystem>> Search(string text) => Search(text, false);

        public Task<IEnumerable<CoordinateSystem>> Search(string text, bool filterGeographic, bool filterGeocentric = false, bool filterProjected = false)
            => Task.FromResult(Systems.Values.Where(s => s.Name.Contains(text)));

        public Task<IEnumerable<IRecentSridInfo>> GetRecent() => Task.FromResult(Enumerable.Empty<IRecentSridInfo>());
        public Task<IEnumerable<IRecentSridInfo>> GetRecent(int limit) => GetRecent();

        public Task Close() => Task.CompletedTask;

        public Task UpdateRecent(IRecentSridInfo recentlyUsed) => Task.CompletedTask;

        public Task<CrsAreaOfUse?> GetAreaOfUse(long srid) => Task.FromResult<CrsAreaOfUse?>(null);

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
