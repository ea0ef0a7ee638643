/*
 * Resolves SRIDs to ProjNet coordinate systems through three tiers: an in-memory dictionary seeded
 * with four built-in systems, then the injected local store, then downloads from epsg.io with
 * spatialreference.org as the fallback. LookupCoordinateSystem checks memory before calling
 * LookupWkt. The local-store and download steps each put what they find into memory. A download is
 * also written to the local store after its authority is filled in. Local-store and download
 * failures are logged and become null rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using LorroMex.Logging;
using ProjNet.CoordinateSystems.Transformations;

namespace GARRINIX.CoordinateSystems;

public class SpatialReferenceDirectory : ISpatialReferenceDirectory
{
	/// <summary>
	/// Memory entries are keyed by SRID and authority together, so 4326 requested as Esri misses
	/// the Epsg seed and goes on to the local store.
	/// </summary>
	public record CoordinateSystemKey(int Srid, SpatialReferenceAuthority Type);

	public const string MapTilerApiUrl = "https://epsg.io";
	public const string SpatialRefUrl = "https://spatialreference.org/ref";
	public const int Itrf2000Srid = 4919;
	public const int Nad83Srid = 4269;
	public const int WebMercatorSrid = 3857;
	public const int Wgs84Srid = 4326;
	private const string Itrf2000Wkt4919 = "GEOCCS[\"ITRF2000\",DATUM[\"International Terrestrial Reference Frame 2000\",SPHEROID[\"GRS 1980\",6378137.0,298.257222101,AUTHORITY[\"EPSG\",\"7019\"]],AUTHORITY[\"EPSG\",\"6656\"]],PRIMEM[\"Greenwich\",0.0,AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"m\",1.0],AXIS[\"Geocentric X\",OTHER],AXIS[\"Geocentric Y\",EAST],AXIS[\"Geocentric Z\",NORTH],AUTHORITY[\"EPSG\",\"4919\"]]";
	private const string Nad83Wkt4269 = "GEOGCS[\"NAD83\",DATUM[\"North_American_Datum_1983\",SPHEROID[\"GRS 1980\",6378137,298.257222101,AUTHORITY[\"EPSG\",\"7019\"]],AUTHORITY[\"EPSG\",\"6269\"]],PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"degree\",0.01745329251994328,AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4269\"]]";

	/// <summary>
	/// Parsed in the constructor into memory under Epsg keys, so these four SRIDs never reach the
	/// local store or the network.
	/// </summary>
	private static readonly Dictionary<int, string> DefaultCoordinateSystemsWkt = new()
	{
		{ Nad83Srid, Nad83Wkt4269 },
		{ Wgs84Srid, Wgs84.WKT },
		{ WebMercatorSrid, ProjNet.CoordinateSystems.ProjectedCoordinateSystem.WebMercator.WKT },
		{ Itrf2000Srid, Itrf2000Wkt4919 }
	};

	public static ProjNet.CoordinateSystems.GeographicCoordinateSystem Wgs84
		=> ProjNet.CoordinateSystems.GeographicCoordinateSystem.WGS84;

	/// <summary>
	/// Shared by every lookup path; the constructor, local-store hits and downloads all write to
	/// it.
	/// </summary>
	private readonly Dictionary<CoordinateSystemKey, ProjNet.CoordinateSystems.CoordinateSystem>
		_cache = new();

	private readonly ICoordinateSystemsCache _localCache;

	public SpatialReferenceDirectory(ICoordinateSystemsCache localCache, ILogger logger)
	{
		_localCache = localCache;
		Logger = logger;
		CoordinateSystemFactory = new ProjNet.CoordinateSystems.CoordinateSystemFactory();
		CoordinateTransformFactory = new CoordinateTransformationFactory();
		HttpClient = new HttpClient();
		HttpClient.DefaultRequestHeaders.Add("user-agent", "Galsanex/1.0");

		foreach (var (srid, wktText) in DefaultCoordinateSystemsWkt)
		{
			_cache.Add(new CoordinateSystemKey(srid, SpatialReferenceAuthority.Epsg),
				CoordinateSystemFactory.CreateFromWkt(wktText));
		}
	}

	public ILogger Logger { get; }
	public ICoordinateSystemsCache LocalCache => _localCache;

	protected internal ProjNet.CoordinateSystems.CoordinateSystemFactory CoordinateSystemFactory { get; }
	protected internal CoordinateTransformationFactory CoordinateTransformFactory { get; }
	protected internal HttpClient HttpClient { get; }

	public Task<ProjNet.CoordinateSystems.CoordinateSystem?> LookupCoordinateSystem(
		int srid, SpatialReferenceAuthority type = SpatialReferenceAuthority.Epsg)
	{
		return LookupCoordinateSystem(new CoordinateSystemKey(srid, type));
	}

	public Task<string?> LookupWkt(int srid, SpatialReferenceAuthority type)
	{
		return LookupWkt(new CoordinateSystemKey(srid, type));
	}

	public async Task<ProjNet.CoordinateSystems.CoordinateSystem?> LookupCoordinateSystem(CoordinateSystemKey key)
	{
		if (_cache.ContainsKey(key))
		{
			return _cache[key];
		}

		var wkt = await LookupWkt(key);
		if (wkt == null)
		{
			Logger.Warn($"Failed to find WKT matching SRID: {key.Srid}");
			return null;
		}

		// LookupWkt has normally stored the parsed system already, through a local-store hit or a
		// download, so that instance is returned instead of parsing the WKT a second time.
		if (_cache.ContainsKey(key))
		{
			return _cache[key];
		}

		var answer = CoordinateSystemFactory.CreateFromWkt(wkt);
		_cache[key] = answer;
		return answer;
	}

	/// <summary>
	/// A memory hit returns the cached system's WKT property; only a local-store miss goes on to
	/// the network.
	/// </summary>
	public async Task<string?> LookupWkt(CoordinateSystemKey key)
	{
		if (_cache.ContainsKey(key))
		{
			return _cache[key].WKT;
		}

		// The flag separates a store miss from a hit, so only a miss falls through to downloading.
		var (foundInCache, wkt) = await FetchFromLocalCache(key);
		if (foundInCache)
		{
			return wkt;
		}

		return await FetchWktFromInternet(key);
	}

	internal async Task<string?> FetchWktFromInternet(CoordinateSystemKey key)
	{
		var wkt = await FetchWktFromMapTiler(key);
		// spatialreference.org is asked only when epsg.io produced no WKT.
		wkt ??= await FetchWktFromSpatialReferenceDotOrg(key);

		return wkt;
	}

	internal async Task<(bool foundInCache, string? wkt)> FetchFromLocalCache(CoordinateSystemKey key)
	{
		// Any store exception is logged and treated as a miss, so the lookup still falls through
		// to the network.
		try
		{
			var srid = key.Srid;
			var cachedSystem = await _localCache.Lookup(srid);
			if (cachedSystem != null)
			{
				// Stored under the requested key, authority included, so the next lookup with that
				// key is answered from memory.
				_cache[key] = cachedSystem;
				return (true, cachedSystem.WKT);
			}
		}
		catch (Exception e)
		{
			Logger.Warn($"Failed to find coordinate system {key.Srid} from local cache", e);
		}

		Logger.Debug($"No cache of SRID: {key.Srid}");
		return (false, null);
	}

	private async Task<string?> FetchWktFromMapTiler(CoordinateSystemKey key)
	{
		var url = $"{MapTilerApiUrl}/{key.Srid}";
		try
		{
			// Only this call passes throwOnFail, so an HTTP error here triggers one retry with the
			// .esriwkt suffix; a parse failure returns null without that retry. Example: SRID 2193
			// requests 2193.wkt, then 2193.esriwkt.
			return await DownloadCoordinateSystem(key, url + ".wkt", true);
		}
		catch (HttpRequestException e)
		{
			Logger.Warn("Retrying with esri wkt", e);
			return await DownloadCoordinateSystem(key, url + ".esriwkt");
		}
	}

	private async Task<string?> FetchWktFromSpatialReferenceDotOrg(CoordinateSystemKey key)
	{
		// Unknown, Any and Juniper take the epsg path like Epsg, and UserDefined maps to sr-org;
		// an undefined enum value throws.
		var authority = key.Type switch
		{
			SpatialReferenceAuthority.Unknown or SpatialReferenceAuthority.Any or SpatialReferenceAuthority.Juniper => "epsg",
			SpatialReferenceAuthority.Epsg => "epsg",
			SpatialReferenceAuthority.Esri => "esri",
			SpatialReferenceAuthority.UserDefined => "sr-org",
			_ => throw new ArgumentOutOfRangeException(nameof(key.Type), key.Type,
				$"Unsupported reference system authority {key.Type}")
		};

		const string type = "ogcwkt";
		// Example: Esri 102100 gives the path esri/102100/ogcwkt/ under SpatialRefUrl.
		var downloadUrl = $"{SpatialRefUrl}/{authority}/{key.Srid}/{type}/";
		return await DownloadCoordinateSystem(key, downloadUrl);
	}

	private async Task<string?> DownloadCoordinateSystem(CoordinateSystemKey key, string onlineDirectoryUrl,
		bool throwOnFail = false)
	{
		// Codes below 1000, such as 0 or 999, are rejected before any request and yield null.
		if (key.Srid < 1000)
		{
			Logger.Debug($"{key.Srid} does not appear to be a valid SRID");
			return null;
		}

		Logger.Info("Fetching WKT from " + onlineDirectoryUrl);

		//https://epsg.io/4326.wkt
		try
		{
			var wkt = await HttpClient.GetStringAsync(onlineDirectoryUrl);

			if (wkt != null)
			{
				Logger.Debug("Downloaded WKT: " + wkt);

				// Parsing comes before caching, so text that fails to parse leaves memory
				// unchanged.
				var cs = CoordinateSystemFactory.CreateFromWkt(wkt);
				_cache[key] = cs;

				try
				{
					// This is the same instance as the memory entry, so both get the fill-in. A
					// code of 0 or below becomes the requested SRID (a code of 0 for key 2193
					// becomes 2193), and a missing authority becomes EPSG.
					cs.AuthorityCode = cs.AuthorityCode <= 0 ? key.Srid : cs.AuthorityCode;
					cs.Authority ??= "EPSG";

					await CacheLocally(cs, key.Srid);
				}
				catch (Exception e)
				{
					// A local-store failure is only logged; the downloaded WKT is still returned
					// and kept in memory.
					Logger.Error($"Failed to cache coordinate system {key.Srid} locally", e);
				}

				return wkt;
			}
		}
		catch (Exception e)
		{
			Logger.Warn($"Failed to fetch coordinate system ID {key.Srid} from {onlineDirectoryUrl}", e);
			// When throwOnFail is true only an HTTP error propagates; other failures return null.
			if (throwOnFail && e is HttpRequestException)
			{
				throw;
			}
		}

		return null;
	}

	private Task CacheLocally(ProjNet.CoordinateSystems.IInfo coordinateSystem, int srid)
	{
		return _localCache.Add(coordinateSystem, srid);
	}
}
