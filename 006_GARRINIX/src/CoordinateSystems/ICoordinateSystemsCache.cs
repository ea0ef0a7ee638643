using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ProjNet.CoordinateSystems;

namespace GARRINIX.CoordinateSystems;

/// <summary>
/// Persistent coordinate system store; must be disposed asynchronously.
/// </summary>
public interface ICoordinateSystemsCache : IAsyncDisposable
{
	Task Add(IInfo coordinateSystem, int srid);
	/// <summary>
	/// Takes a long SRID, while Add takes an int.
	/// </summary>
	Task<CoordinateSystem?> Lookup(long srid, bool markAsRecent = false);
	Task<IEnumerable<CoordinateSystem>> Search(string text);
	Task<IEnumerable<CoordinateSystem>> Search(string text, bool filterGeographic,
		bool filterGeocentric = false, bool filterProjected = false);
	Task<IEnumerable<IRecentSridInfo>> GetRecent();
	/// <summary>
	/// The most recent entries, at most <paramref name="limit"/>.
	/// </summary>
	Task<IEnumerable<IRecentSridInfo>> GetRecent(int limit);
	Task Close();
	Task UpdateRecent(IRecentSridInfo recentlyUsed);

	/// <summary>
	/// The SRID and name of each system the search finds, without building the systems. A cache
	/// that has no lighter way builds them through Search.
	/// </summary>
	async Task<IReadOnlyList<CoordinateSystemMatch>> SearchMatches(string text, bool filterGeographic,
		bool filterGeocentric = false, bool filterProjected = false, CancellationToken cancellationToken = default)
	{
		var systems = await Search(text, filterGeographic, filterGeocentric, filterProjected).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
		return systems.Select(s => new CoordinateSystemMatch(s.AuthorityCode, s.Name)).ToList();
	}

	/// <summary>
	/// The area the system is meant for; null when none is known for the SRID.
	/// </summary>
	Task<CrsAreaOfUse?> GetAreaOfUse(long srid);
}

/// <summary>
/// A recently used SRID entry, with a timestamp and a favorite flag.
/// </summary>
public interface IRecentSridInfo
{
	long Srid { get; set; }
	long Timestamp { get; set; }
	bool Favorite { get; set; }
	string Name { get; set; }
}
