using GARRINIX.CoordinateSystems;
using Galsanex.Model;
using ProjNet.CoordinateSystems;

namespace Galsanex.Data;

/// <summary>
/// Binds one side of a <see cref="SpatialReferenceServices"/> to the CRS of a project.
/// </summary>
public static class SpatialReferenceServicesExtensions
{
    /// <summary>
    /// Sets the target system to the project's SRID, or to WGS84 when there is no project or the
    /// project has no SRID, and returns the target system.
    /// </summary>
    public static async Task<CoordinateSystem> UpdateTargetCrsToMatchProject(this ISpatialReferenceServices services, IProjectStorage? storage)
    {
        if (storage?.ProjectSrid is int srid)
        {
            await services.UpdateTargetSrid(srid).ConfigureAwait(false);
        }
        else
        {
            services.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84);
        }

        return services.ToSystem ?? SpatialReferenceDirectory.Wgs84;
    }

    /// <summary>
    /// Sets the source system to the project's SRID, or to WGS84 when there is no project or the
    /// project has no SRID, and returns the source system.
    /// </summary>
    public static async Task<CoordinateSystem> UpdateSourceCrsToMatchProject(this ISpatialReferenceServices services, IProjectStorage? storage)
    {
        if (storage?.ProjectSrid is int srid)
        {
            await services.UpdateSourceSrid(srid).ConfigureAwait(false);
        }
        else
        {
            services.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
        }

        return services.FromSystem ?? SpatialReferenceDirectory.Wgs84;
    }
}
