/*
 * Looks up a coordinate system by SRID and authority (EPSG unless given) through the directory,
 * then repackages the awaited result as a Galsanex CoordinateSystemInfo.
 */
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using ProjNet.CoordinateSystems;

namespace Galsanex.Data;

public static class SpatialReferenceDirectoryExtensions
{
    public static async Task<Galsanex.Data.CoordinateSystemInfo> LookupCoordinateSystemInfo(this ISpatialReferenceDirectory directory, int srid, SpatialReferenceAuthority authority = SpatialReferenceAuthority.Epsg)
    {
        var result = await directory.LookupCoordinateSystem(srid, authority);
        var provider = result;
        // The looked-up name fills both the second and fourth constructor arguments, and the
        // authority code is cast to int.
        return new Galsanex.Data.CoordinateSystemInfo(
            (int)provider.AuthorityCode,
            provider.Name,
            provider.Authority,
            provider.Name,
            provider.WKT
            );
    }
}
