/*
 * Resolves an SRID under a naming authority to a coordinate system, and exposes the local store
 * behind it.
 */
using System.Threading.Tasks;
using ProjNet.CoordinateSystems;

namespace GARRINIX.CoordinateSystems;

public interface ISpatialReferenceDirectory
{
	ICoordinateSystemsCache LocalCache { get; }
	Task<CoordinateSystem?> LookupCoordinateSystem(int srid,
		SpatialReferenceAuthority type = SpatialReferenceAuthority.Epsg);
}
