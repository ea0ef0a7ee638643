/*
 * Converts points and coordinate pairs from a current source system to a current target system,
 * and finds the UTM zone or NAD83 State Plane zone of a location. Source and target start at
 * WGS84. The Update methods change them, either by passing a system or by looking up an SRID
 * through the directory. The SRID-based overloads cache one ProjNet transform per SRID pair in a
 * concurrent dictionary. In Transform(point), a GnssPosition with its own Srid is converted from
 * that system and then tagged with the target SRID. State Plane areas are read from the local
 * store on first use and kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace GARRINIX.CoordinateSystems;

public class SpatialReferenceServices : ISpatialReferenceServices
{
	/// <summary>
	/// Keyed by SRID pair only, so each pair's transform is built once and reused even if the
	/// system behind an SRID changes later.
	/// </summary>
	private readonly ConcurrentDictionary<TransformIds, ICoordinateTransformation> _transformers = new();

	/// <summary>
	/// EPSG codes of the NAD83 State Plane zones in metres, named "NAD83 / &lt;State&gt; &lt;Zone&gt;": 26929
	/// (Alabama East) to 26998 (Missouri West) and 32100 (Montana) to 32161 (Puerto Rico and Virgin Is.).
	/// </summary>
	private static readonly (int First, int Last)[] StatePlaneSridRanges = { (26929, 26998), (32100, 32161) };

	/// <summary>
	/// Null until the first State Plane query. If loading throws, it stays null and the next query
	/// retries; an empty result is kept.
	/// </summary>
	private IReadOnlyList<(int Srid, CrsAreaOfUse Area)>? _statePlaneZones;

	public SpatialReferenceServices(ISpatialReferenceDirectory directory, ILogger logger)
	{
		Directory = directory;
		Logger = logger;
		CoordinateTransformationFactory = new CoordinateTransformationFactory();
		FromSystem = SpatialReferenceDirectory.Wgs84;
		ToSystem = SpatialReferenceDirectory.Wgs84;
	}

	public CoordinateTransformationFactory CoordinateTransformationFactory { get; }
	public ILogger Logger { get; }
	public CoordinateSystem? FromSystem { get; private set; }
	public CoordinateSystem? ToSystem { get; private set; }
	public int SourceSrid { get; private set; } = SpatialReferenceDirectory.Wgs84Srid;
	public int TargetSrid { get; private set; } = SpatialReferenceDirectory.Wgs84Srid;
	public bool PreserveHeightsOnDatumShift { get; set; }

	public Task<CrsAreaOfUse?> GetAreaOfUse(CoordinateSystem crs) => Directory.LocalCache.GetAreaOfUse(crs.AuthorityCode);

	public void UpdateTargetSrid(CoordinateSystem toSystem)
	{
		// Equal authority codes skip the update even when the system object differs; a new system
		// sets TargetSrid from its code.
		if (ToSystem?.AuthorityCode == toSystem.AuthorityCode)
		{
			return;
		}

		ToSystem = toSystem;

		TargetSrid = (int)(toSystem.AuthorityCode);

		Logger.Info($"Target SRID: {TargetSrid} {toSystem.Name}");
	}

	public void UpdateSourceSrid(CoordinateSystem fromSystem)
	{
		if (FromSystem?.AuthorityCode == fromSystem.AuthorityCode)
		{
			return;
		}

		FromSystem = fromSystem;

		SourceSrid = (int)fromSystem.AuthorityCode;

		Logger.Info($"Source SRID: {SourceSrid} {fromSystem.Name}");
	}

	public async Task UpdateTargetSrid(int targetSrid)
	{
		// Compared by SRID only. A lookup that finds nothing still sets TargetSrid and leaves
		// ToSystem null, so Transform(x, y) then throws unless a transform for that pair is
		// already cached.
		if (targetSrid == TargetSrid)
		{
			return;
		}

		var system = await Directory.LookupCoordinateSystem(targetSrid).ConfigureAwait(false);
		ToSystem = system;
		TargetSrid = targetSrid;

		Logger.Debug($"Target SRID: {targetSrid} {ToSystem?.Name}");
	}

	public async Task UpdateSourceSrid(int sourceSrid)
	{
		if (sourceSrid == SourceSrid)
		{
			return;
		}

		var system = await Directory.LookupCoordinateSystem(sourceSrid).ConfigureAwait(false);
		FromSystem = system;
		SourceSrid = sourceSrid;

		Logger.Debug($"Source SRID: {sourceSrid} {FromSystem?.Name}");
	}

	public ISpatialReferenceDirectory Directory { get; }

	public void Transform<T>(T point) where T : Point2D
	{
		// A position's own Srid, when set, is the system the point is converted from.
		var sourceSrid = point is GnssPosition { Srid: { } } gnssPosition ? (int)gnssPosition.Srid : SourceSrid;

		// Equal SRIDs leave the point untouched.
		if (sourceSrid == TargetSrid)
		{
			return;
		}

		// An SRID of 0 on either side counts as unset; the point is logged and left unchanged.
		if (sourceSrid != 0 && TargetSrid != 0)
		{
			// A position in a system other than the current source needs a transform for its own
			// pair. That transform is fetched or built through the async overload and waited on
			// here.
			if (sourceSrid != SourceSrid)
			{
				Transform(sourceSrid, TargetSrid, point).GetAwaiter().GetResult();
			}
			else
			{
				var (x, y) = Transform(point.X, point.Y);
				point.X = x;
				point.Y = y;
			}

			if (point is GnssPosition position)
			{
				position.SourceSrid = sourceSrid;
				position.Srid = TargetSrid;
			}
		}
		else
		{
			Logger.Debug($"Cannot transform from '{sourceSrid}' to '{TargetSrid}'");
		}
	}

	public async Task Transform<T>(int fromSrid, int toSrid, T point) where T : Point2D
	{
		var key = new TransformIds(fromSrid, toSrid);
		ICoordinateTransformation transform;
		// On a miss, both systems are looked up through the directory, which may reach the local
		// store or the network, before the transform is cached.
		if (_transformers.ContainsKey(key))
		{
			transform = _transformers[key];
		}
		else
		{
			var fromSystem = await Directory.LookupCoordinateSystem(fromSrid).ConfigureAwait(false);
			var toSystem = await Directory.LookupCoordinateSystem(toSrid).ConfigureAwait(false);
			transform = CoordinateTransformationFactory.CreateFromCoordinateSystems(fromSystem, toSystem);
			_transformers[key] = transform;
		}

		// A Z of exactly 0 takes the 2D path and is left unchanged, so a Point3D at Z 0 keeps 0
		// while a Z of 12.5 is transformed.
		if (point is Point3D { Z: not 0.0 } p3d)
		{
			var (x, y, z) = transform.MathTransform.Transform(point.X, point.Y, p3d.Z);
			p3d.X = x;
			p3d.Y = y;
			p3d.Z = z;

			if (point is GnssPosition position)
			{
				position.Srid = toSrid;
			}
		}
		else
		{
			var (x, y) = transform.MathTransform.Transform(point.X, point.Y);
			point.X = x;
			point.Y = y;

			if (point is GnssPosition position)
			{
				position.Srid = toSrid;
			}
		}
	}

	/// <summary>
	/// Converts X and Y of the point in place between the given systems, ignoring the current
	/// source and target.
	/// </summary>
	public void Transform<T>(T point, CoordinateSystem fromSystem, CoordinateSystem toSystem) where T : Point2D
	{
		// Built anew on every call and never put in the shared cache.
		var transform = CoordinateTransformationFactory.CreateFromCoordinateSystems(fromSystem, toSystem);
		var (x, y) = transform.MathTransform.Transform(point.X, point.Y);
		point.X = x;
		point.Y = y;
	}

	public (double newX, double newY) Transform(double x, double y)
	{
		var key = new TransformIds(SourceSrid, TargetSrid);
		ICoordinateTransformation transform;
		// FromSystem and ToSystem are needed only when the current pair has no cached transform.
		if (_transformers.ContainsKey(key))
		{
			transform = _transformers[key];
		}
		else
		{
			if (FromSystem == null
			    || ToSystem == null)
			{
				throw new InvalidOperationException("Update the source and target SRID before calling transform");
			}

			transform = CoordinateTransformationFactory.CreateFromCoordinateSystems(FromSystem, ToSystem);
			_transformers[key] = transform;
		}

		return transform.MathTransform.Transform(x, y);
	}

	public (double newX, double newY, double newZ) Transform(double x, double y, double z)
	{
		// A NaN height means no height: X and Y go through the 2D transform and NaN comes back.
		if (double.IsNaN(z))
		{
			var (transformedX, transformedY) = Transform(x, y);
			return (transformedX, transformedY, double.NaN);
		}

		var key = new TransformIds(SourceSrid, TargetSrid);
		ICoordinateTransformation transform;
		if (_transformers.ContainsKey(key))
		{
			transform = _transformers[key];
		}
		else
		{
			if (FromSystem == null
			    || ToSystem == null)
			{
				throw new InvalidOperationException("Update the source and target SRID before calling transform");
			}

			transform = CoordinateTransformationFactory.CreateFromCoordinateSystems(FromSystem, ToSystem);
			_transformers[key] = transform;
		}

		var (newX, newY, newZ) = transform.MathTransform.Transform(x, y, z);
		return (newX, newY, PreserveHeightsOnDatumShift ? z : newZ);
	}

	public static (int utmZone, string utmGridSquare) GetUtmZone(Point2D point2D)
	{
		//http://www.ihsenergy.ca/support/documentation_ca/Petra/html/Petra/Map_units.htm
		//https://stackoverflow.com/a/9188972/1436664
		if (point2D == null)
		{
			return default;
		}

		// Zones are 6 degrees wide, counted from longitude -180. Example: X -122.4 gives 57.6 / 6
		// = 9.6, ceiling 10, and Y 37.8 makes "10N"; X -180 gives zone 0.
		var utmZone = (int)Math.Ceiling((point2D.X + 180) / 6);
		var formattedUtmZone = $"{utmZone}{(point2D.Y < 0 ? "S" : "N")}";
		return (utmZone, formattedUtmZone);
	}

	public int? GetStatePlaneSridForLocation(Point2D point2D)
	{
		if (point2D == null)
		{
			return null;
		}

		// The local store is read asynchronously and only once; the read runs on the thread pool, so
		// waiting for it here cannot deadlock on a UI context.
		_statePlaneZones ??= Task.Run(LoadStatePlaneZones).GetAwaiter().GetResult();

		// Zone areas are boxes that overlap near state and zone borders, so the smallest box holding
		// the point wins; on equal areas the lower SRID.
		int? statePlaneSrid = null;
		var smallestArea = double.MaxValue;
		foreach (var (srid, area) in _statePlaneZones)
		{
			if (!area.Contains(point2D.X, point2D.Y))
			{
				continue;
			}

			// West greater than East means the box crosses the 180 meridian: West 170, East -170
			// gives -340 + 360 = 20 degrees wide.
			var width = area.West <= area.East ? area.East - area.West : area.East - area.West + 360;
			var size = (area.North - area.South) * width;
			if (size < smallestArea)
			{
				smallestArea = size;
				statePlaneSrid = srid;
			}
		}

		if (statePlaneSrid == null)
		{
			Logger.Debug($"No state plane zone found for {point2D.X}, {point2D.Y}");
		}

		return statePlaneSrid;
	}

	/// <summary>
	/// The NAD83 State Plane zones the local store holds with an area of use, by SRID.
	/// </summary>
	private async Task<IReadOnlyList<(int Srid, CrsAreaOfUse Area)>> LoadStatePlaneZones()
	{
		var zones = new List<(int Srid, CrsAreaOfUse Area)>();
		// Projected systems whose text matches NAD83, returned as SRID-and-name matches without
		// building each system.
		var matches = await Directory.LocalCache.SearchMatches("NAD83", false, filterProjected: true).ConfigureAwait(false);
		// Only SRIDs inside StatePlaneSridRanges are kept; for example 26929 and 32100 pass, while
		// 26900 does not.
		foreach (var match in matches.Where(m => StatePlaneSridRanges.Any(r => m.Srid >= r.First && m.Srid <= r.Last)))
		{
			var area = await Directory.LocalCache.GetAreaOfUse(match.Srid).ConfigureAwait(false);
			// Zones the store has no area of use for are left out and so can never be chosen.
			if (area != null)
			{
				zones.Add(((int)match.Srid, area));
			}
		}

		// Sorting by SRID is what lets the strict comparison in GetStatePlaneSridForLocation keep
		// the lower SRID on equal sizes.
		return zones.OrderBy(z => z.Srid).ToList();
	}

	/// <summary>
	/// Value equality on both SRIDs makes it usable as a dictionary key.
	/// </summary>
	private record struct TransformIds(int FromSrid, int ToSrid);
}
