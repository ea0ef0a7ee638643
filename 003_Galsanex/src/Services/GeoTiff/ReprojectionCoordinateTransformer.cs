/*
 * Converts coordinates between one source coordinate reference system and WGS84 using ProjNet.
 * Instances come only from the two async factories. CreateAsync looks the source system up by EPSG
 * code, while CreateFromWktAsync parses WKT and passes it through DatumCorrection.ApplyAsync; both
 * then build a source-to-WGS84 transformation. The constructor computes the inverse once, so
 * ToWgs84 uses the forward math transform while FromWgs84 and IsValidForSourceCrs reuse the
 * inverse. Factory failures surface as CoordinateTransformException carrying the EPSG code, or 0
 * on the WKT path.
 */
using System;
using System.Threading.Tasks;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using ProjNet.IO.CoordinateSystems;

namespace Galsanex.Services.GeoTiff;

public sealed class ReprojectionCoordinateTransformer
{
    /// <summary>
    /// EPSG code for WGS84; CreateAsync refuses it as a source code.
    /// </summary>
    public const int Wgs84EpsgCode = 4326;
    private readonly ProjNet.CoordinateSystems.Transformations.ICoordinateTransformation _transformation;
    private readonly MathTransform _inverseTransform;
    public int SourceEpsgCode { get; }

    private ReprojectionCoordinateTransformer(
        int sourceEpsgCode,
        ProjNet.CoordinateSystems.Transformations.ICoordinateTransformation transformation)
    {
        SourceEpsgCode = sourceEpsgCode;
        _transformation = transformation;
        // Inverting once here spares every FromWgs84 and IsValidForSourceCrs call from rebuilding
        // the inverse.
        _inverseTransform = transformation.MathTransform.Inverse();
    }

    public static async Task<ReprojectionCoordinateTransformer> CreateAsync(
        int sourceEpsgCode,
        ISpatialReferenceDirectory spatialReferenceDirectory)
    {
        if (spatialReferenceDirectory == null)
            throw new ArgumentNullException(nameof(spatialReferenceDirectory));

        if (sourceEpsgCode == Wgs84EpsgCode) throw new ArgumentException("Source is already WGS84, no transformation needed", nameof(sourceEpsgCode));

        try
        {
            var sourceCs = await spatialReferenceDirectory.LookupCoordinateSystem(sourceEpsgCode, SpatialReferenceAuthority.Epsg);

            // A lookup that returns null becomes a CoordinateTransformException carrying the
            // requested code.
            if (sourceCs == null)
                throw new CoordinateTransformException(
                    sourceEpsgCode,
                    new InvalidOperationException($"Could not find coordinate system for EPSG:{sourceEpsgCode}"));

            var wgs84Cs = SpatialReferenceDirectory.Wgs84;

            var ctFactory = new CoordinateTransformationFactory();
            var transformation = ctFactory.CreateFromCoordinateSystems(sourceCs, wgs84Cs);

            return new ReprojectionCoordinateTransformer(sourceEpsgCode, transformation);
        }
        catch (CoordinateTransformException)
        {
            // Exceptions already of this type pass through unchanged, so the general catch below
            // does not wrap them a second time.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, whether from the lookup or from ProjNet, is wrapped with the
            // requested EPSG code.
            throw new CoordinateTransformException(sourceEpsgCode, ex);
        }
    }

    public static async Task<ReprojectionCoordinateTransformer> CreateFromWktAsync(
        string sourceWkt,
        ISpatialReferenceDirectory spatialReferenceDirectory,
        ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(sourceWkt))
            throw new ArgumentException("WKT must be provided", nameof(sourceWkt));

        if (spatialReferenceDirectory == null)
            throw new ArgumentNullException(nameof(spatialReferenceDirectory));

        try
        {
            // Parsed WKT that is not a coordinate system is rejected with code 0, since no
            // authority code is known at this point.
            if (ProjNet.IO.CoordinateSystems.CoordinateSystemWktReader.Parse(sourceWkt) is not ProjNet.CoordinateSystems.CoordinateSystem sourceCs)
                throw new CoordinateTransformException(0, new InvalidOperationException("Source WKT did not parse to a coordinate system"));

            var wgs84Cs = SpatialReferenceDirectory.Wgs84;

            // The corrected system replaces the parsed one, so both the transformation and the
            // reported source code come from it.
            sourceCs = await DatumCorrection.ApplyAsync(spatialReferenceDirectory, sourceCs, logger);

            var ctFactory = new CoordinateTransformationFactory();
            var transformation = ctFactory.CreateFromCoordinateSystems(sourceCs, wgs84Cs);

            // The source code is taken from the corrected system's AuthorityCode, cast to int,
            // rather than from any argument.
            return new ReprojectionCoordinateTransformer((int)sourceCs.AuthorityCode, transformation);
        }
        catch (CoordinateTransformException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new CoordinateTransformException(0, ex);
        }
    }

    public (double Longitude, double Latitude) ToWgs84(double sourceX, double sourceY)
    {
        // The transform's x and y are returned as longitude and latitude respectively.
        var result = _transformation.MathTransform.Transform(sourceX, sourceY);
        return (result.x, result.y);
    }

    public (double SourceX, double SourceY) FromWgs84(double longitude, double latitude)
    {
        // Longitude must come first; swapping the arguments maps a different point.
        var result = _inverseTransform.Transform(longitude, latitude);

        return (result.x, result.y);
    }

    /// <summary>
    /// Reports whether a WGS84 point maps back to finite source coordinates. Any exception from the
    /// inverse transform counts as invalid instead of propagating, and NaN or infinite results are
    /// rejected.
    /// </summary>
    public bool IsValidForSourceCrs(double longitude, double latitude)
    {
        try
        {
            var result = _inverseTransform.Transform(longitude, latitude);
            return !double.IsNaN(result.x) &&
                   !double.IsNaN(result.y) &&
                   !double.IsInfinity(result.x) &&
                   !double.IsInfinity(result.y);
        }
        catch
        {
            return false;
        }
    }
}
