using System;
using System.Collections.Generic;
using ProjNet.CoordinateSystems;

namespace GARRINIX.CoordinateSystems;

/// <summary>
/// Treats two coordinate systems as the same when they carry the same authority and code.
/// </summary>
public class CoordinateSystemComparer : IEqualityComparer<CoordinateSystem>
{
	public static CoordinateSystemComparer Instance { get; } = new();

	public bool Equals(CoordinateSystem? x, CoordinateSystem? y)
	{
		if (ReferenceEquals(x, y)) return true;
		if (x is null || y is null) return false;
		return x.AuthorityCode == y.AuthorityCode
		       && string.Equals(x.Authority, y.Authority, StringComparison.OrdinalIgnoreCase);
	}

	public int GetHashCode(CoordinateSystem obj)
		=> HashCode.Combine(obj.AuthorityCode, obj.Authority?.ToUpperInvariant());
}

/// <summary>
/// Treats two geographic systems as the same when their parameters (datum, ellipsoid, prime
/// meridian, unit) are equal, so the geographic systems of different projections collapse.
/// </summary>
public class GeographicCoordinateSystemComparer : IEqualityComparer<GeographicCoordinateSystem?>
{
	public bool Equals(GeographicCoordinateSystem? x, GeographicCoordinateSystem? y)
	{
		if (ReferenceEquals(x, y)) return true;
		if (x is null || y is null) return false;
		return x.EqualParams(y);
	}

	public int GetHashCode(GeographicCoordinateSystem? obj)
		=> obj?.HorizontalDatum?.Name?.GetHashCode() ?? 0;
}
