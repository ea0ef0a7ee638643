using GARRINIX.CoordinateSystems; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using Galsanex.Diagnostics;
using Galsanex.Diagnostics.Contracts;
using Galsanex.Diagnostics.Exceptions;

namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Provides correction of coordinate systems, replacing datums that lack WGS84 shift parameters with equivalents that have them.
/// </summary>
public static class DatumCorrection
{
    /// <summary>
    /// Asynchronously applies datum correction to a coordinate system, replacing its geographic coordinate system
    /// with one whose datum has WGS84 shift parameters where a match is found.
    /// </summary>
    /// <param name="directory">The spatial reference directory used to look up coordinate systems.</param>
    /// <param name="coordinateSystem">The coordinate system whose datum may be corrected.</param>
    /// <param name="logger">The logger used to report warnings during datum correction.</param>
    /// <returns>
    /// <see langword="null"/> if <paramref name="coordinateSystem"/> is null; the original coordinate system if it has no datum,
    /// already has WGS84 parameters, is WGS84, or no match is found; otherwise an updated coordinate system with a WGS84-compatible datum.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="directory"/> is null.</exception>
    [ExcludeNullChecks]
    [Pure]
    public static async Task<CoordinateSystem?> ApplyAsync(ISpatialReferenceDirectory directory, CoordinateSystem? coordinateSystem, ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(directory);

        if (coordinateSystem is null)
        {
            return null;
        }

        var geo = coordinateSystem switch
        {
            ProjectedCoordinateSystem projected => projected.GeographicCoordinateSystem,
            GeographicCoordinateSystem geographic => geographic,
            _ => null
        };

        // Nothing to correct without a datum, or when the datum is already WGS84-compatible.
        if (geo?.HorizontalDatum is not { } geoDatum
            || geoDatum.Wgs84Parameters is not null
            || geoDatum.Name.EndsWith("WGS84", StringComparison.OrdinalIgnoreCase))
        {
            return coordinateSystem;
        }

        // Look up the coordinate system by its authority code first.
        var match = await directory
            .LookupCoordinateSystem((int)coordinateSystem.AuthorityCode, SpatialReferenceAuthority.Juniper)
            .ConfigureAwait(false);

        // A projected match from the authority lookup is reduced to its geographic system.
        var correctedGeographic = match switch
        {
            ProjectedCoordinateSystem projectedMatch => projectedMatch.GeographicCoordinateSystem,
            GeographicCoordinateSystem geographicMatch => geographicMatch,
            _ => null
        };
        if (correctedGeographic?.HorizontalDatum?.Wgs84Parameters is not null)
        {
            return UpdateToCrsWithDatumShift(coordinateSystem, correctedGeographic);
        }

        // Distinct collapses candidates that share a geographic system, so the count below counts
        // distinct datums, not search hits.
        var comparer = new GeographicCoordinateSystemComparer();

        // Search results are reduced to their geographic systems and filtered to those with shift
        // parameters, so every entry in matches carries them.
        var matches = (await directory
            .LocalCache
            .Search(geo.Name)
            .ConfigureAwait(false))?
            .Select(c => c switch
            {
                ProjectedCoordinateSystem projected => projected.GeographicCoordinateSystem,
                GeographicCoordinateSystem geographic => geographic,
                _ => null
            })
            .Where(g => g?.HorizontalDatum?.Wgs84Parameters is not null)
            .Distinct(comparer)
            .ToList();

        // A null search result means no candidates; an empty list instead falls through both loops
        // to the warning.
        if (matches is null)
        {
            return coordinateSystem;
        }

        // A single candidate is used directly.
        if (matches.Count == 1)
        {
            return UpdateToCrsWithDatumShift(coordinateSystem, matches[0]);
        }

        // Prefer candidates whose datum name matches.
        var exact = matches.Where(match => match.HorizontalDatum?.Name == geo.HorizontalDatum.Name);

        // Only the first exact datum-name match is used; the loop always returns on its first
        // item.
        foreach (var datumExactMatch in exact)
        {
            return UpdateToCrsWithDatumShift(coordinateSystem, datumExactMatch);
        }

        // Otherwise assume the first candidate with shift parameters is suitable.
        var found = matches.Where(match => match.HorizontalDatum?.Wgs84Parameters is not null);

        // Every remaining entry already has shift parameters, so this takes the first search
        // result and logs that the choice was assumed.
        foreach (var candidate in found)
        {
            logger?.LogWarning("Assuming that datum {DatumName} is suitable for {CoordinateSystemName}", candidate.HorizontalDatum.Name, coordinateSystem.Name);
            return UpdateToCrsWithDatumShift(coordinateSystem, candidate);
        }

        logger?.LogWarning("Failed to find horizontal datum matching {GeoName}", geo.Name);

        return coordinateSystem;
    }

    /// <summary>
    /// Updates the input coordinate system to use the given WGS84-compatible geographic coordinate system.
    /// </summary>
    /// <param name="coordinateSystem">The original coordinate system to update.</param>
    /// <param name="patchedGeographic">The replacement geographic coordinate system with WGS84-compatible datum.</param>
    /// <returns>
    /// The input <paramref name="coordinateSystem"/> with its geographic coordinate system replaced (if it is a projected coordinate system),
    /// otherwise <paramref name="patchedGeographic"/>.
    /// </returns>
    [Pure]
    private static CoordinateSystem UpdateToCrsWithDatumShift(CoordinateSystem coordinateSystem, GeographicCoordinateSystem patchedGeographic)
    {
        // A projected system is changed in place, so the caller's instance also carries the new
        // datum.
        if (coordinateSystem is ProjectedCoordinateSystem projected)
        {
            projected.GeographicCoordinateSystem = patchedGeographic;
            return projected;
        }

        // A geographic input is replaced outright, so the returned object is not the one passed
        // in.
        return patchedGeographic;
    }
}
