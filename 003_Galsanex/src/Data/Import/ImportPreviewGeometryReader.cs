using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.Gis; using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;
using Galsanex.Services;
using ICoordinateTransformation = ProjNet.CoordinateSystems.Transformations.ICoordinateTransformation;

namespace Galsanex.Data.Import;

/// <summary>
/// Parses the spatial data of an <see cref="IImportableSource"/> into IGeometry values for the
/// import-preview map, transforming them from the source's native coordinate system into WGS84 via the
/// source's spatial reference services; NTS acts only as the in-memory spatial bridge.
/// </summary>
public static class ImportPreviewGeometryReader
{
    /// <summary>
    /// Record-count threshold at or below which the preview uses the full loaded geometry. Above this the
    /// reader collapses every record to a single convex-hull outline.
    /// </summary>
    public const int DefaultFeatureThreshold = 500;

    /// <summary>
    /// Bound on the accumulated hull-coordinate list; once crossed, the list is collapsed into its own
    /// convex hull so memory stays bounded regardless of record count.
    /// </summary>
    private const int HullCoordinateCollapseLimit = 20000;

    /// <summary>
    /// Reads the source's geometries off the calling thread without projecting them. Sources with more
    /// records than <paramref name="featureThreshold"/> are accumulated into a single convex hull instead of
    /// keeping every record's geometry. Callers project the result into WGS84 with <see cref="Project"/>.
    /// </summary>
    public static Task<RawPreviewGeometry> ReadRaw(IImportableSource source, ILogger? logger,
        int featureThreshold = DefaultFeatureThreshold, IProgressNotifier? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        return Task.Run(() => ReadRawInternal(source, extentOnly: false, featureThreshold, recordCap: null, progress, logger, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Projects a <see cref="RawPreviewGeometry"/> into display-ready WGS84 geometries using the given
    /// spatial reference services: transform to WGS84, then convert to IGeometry. When no transform is
    /// needed (no services, or the source system is the target system) the geometries are converted as they are.
    /// </summary>
    /// <param name="raw">The enumeration result from <see cref="ReadRaw"/>.</param>
    /// <param name="spatialServices">The services used to transform the raw coordinates.</param>
    public static ImportPreviewData Project(RawPreviewGeometry raw, ISpatialReferenceServices? spatialServices, ILogger? logger)
    {
        // The shared Empty instance marks a source without a geometry field; it maps straight to
        // the empty preview.
        if (raw is null || ReferenceEquals(raw, RawPreviewGeometry.Empty)) return ImportPreviewData.Empty;

        // The transform is skipped when the source system is the very same instance as the target system.
        bool needsTransform = spatialServices?.FromSystem is not null && spatialServices.FromSystem != spatialServices.ToSystem;
        GeometryFactory factory = GeometryFactory.Default;

        if (raw.IsOutline)
        {
            if (raw.RawHullCoordinates.Count == 0)
                return new ImportPreviewData(Array.Empty<IGeometry>(), false, raw.FeatureCount, raw.RawExtent, raw.GeometryErrorCount);
            try
            {
                // Only hull vertices are transformed; the convex hull is then taken again because
                // a projection can change which points are extreme.
                Coordinate[] coordinates = needsTransform
                    ? raw.RawHullCoordinates.Select(c => TransformCoordinate(c, spatialServices!)).ToArray()
                    : raw.RawHullCoordinates.ToArray();
                Geometry hull = factory.CreateMultiPointFromCoords(coordinates).ConvexHull();
                IGeometry? display = TryConvert(GeoJson.ToGeoJson(hull), logger);
                // A failed conversion yields no geometry and IsOutline false, so callers see
                // nothing to draw rather than an outline flag with no shape.
                return display is not null
                    ? new ImportPreviewData(new[] { display }, true, raw.FeatureCount, raw.RawExtent, raw.GeometryErrorCount)
                    : new ImportPreviewData(Array.Empty<IGeometry>(), false, raw.FeatureCount, raw.RawExtent, raw.GeometryErrorCount);
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Failed to project convex-hull outline for import preview");
                return new ImportPreviewData(Array.Empty<IGeometry>(), false, raw.FeatureCount, raw.RawExtent, raw.GeometryErrorCount);
            }
        }

        var previews = new List<IGeometry>(raw.RawGeometries.Count);
        // One filter instance is reused for every geometry; each geometry is copied before it is transformed
        // so the raw geometries stay in the source system.
        CoordinateTransformFilter? transformFilter = needsTransform ? new CoordinateTransformFilter(spatialServices!) : null;
        // Starts from the read-time error count so the reported total covers both parse and
        // projection failures.
        int transformErrors = raw.GeometryErrorCount;
        foreach (Geometry nts in raw.RawGeometries)
        {
            try
            {
                Geometry target = nts;
                if (transformFilter is not null)
                {
                    // Copying keeps raw.RawGeometries in the source system, so Project can be run
                    // again with other services on the same raw result.
                    target = nts.Copy();
                    target.Apply(transformFilter);
                }
                IGeometry? display = TryConvert(GeoJson.ToGeoJson(target), logger);
                // Conversion failures are dropped silently here and do not raise transformErrors,
                // unlike exceptions thrown while transforming.
                if (display is not null) previews.Add(display);
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Failed to project preview geometry into the candidate coordinate system");
                transformErrors++;
            }
        }

        return new ImportPreviewData(previews, false, raw.FeatureCount, raw.RawExtent, transformErrors);
    }

    /// <summary>Convenience wrapper: <see cref="ReadRaw"/> then <see cref="Project"/>.</summary>
    public static async Task<ImportPreviewData> Read(IImportableSource source, ISpatialReferenceServices? spatialServices, ILogger? logger,
        int featureThreshold = DefaultFeatureThreshold, CancellationToken cancellationToken = default)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        RawPreviewGeometry raw = await ReadRaw(source, logger, featureThreshold, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Assigned after ReadRaw has completed, because ReadRawInternal restores the previous
        // services when it finishes and would overwrite an earlier assignment.
        source.SpatialServices = spatialServices;
        return Project(raw, spatialServices, logger);
    }

    /// <summary>
    /// Reads at most <paramref name="sampleCap"/> records off the calling thread with no projection and
    /// returns only the raw source extent, or null if the source contributed no features.
    /// </summary>
    public static async Task<CoordinateExtent?> ReadRawBounds(IImportableSource source, ILogger? logger, int sampleCap = 500, CancellationToken cancellationToken = default)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        RawPreviewGeometry raw = await Task.Run(
                () => ReadRawInternal(source, extentOnly: true, featureThreshold: DefaultFeatureThreshold, recordCap: sampleCap, progress: null, logger, cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);
        // Null when no geometry field exists or no record had a non-empty geometry.
        return raw.RawExtent;
    }

    /// <summary>
    /// Transforms a source-system extent to WGS84 bounds (MinLatitude/MinLongitude/MaxLatitude/MaxLongitude)
    /// by sampling the extent's edges through a freshly built coordinate transformation.
    /// </summary>
    /// <param name="fromSystem">The source's native system. Null yields null.</param>
    /// <param name="extent">The source extent in <paramref name="fromSystem"/> units.</param>
    public static GeographicBoundingBox? TransformExtentToWgs84(ProjNet.CoordinateSystems.CoordinateSystem? fromSystem, CoordinateExtent extent, ILogger? logger)
    {
        if (fromSystem is null) return null;
        try
        {
            var transformFactory = new ProjNet.CoordinateSystems.Transformations.CoordinateTransformationFactory();
            // A new transformation is built on every call, so this does not depend on any source's
            // services.
            ICoordinateTransformation transform = transformFactory.CreateFromCoordinateSystems(fromSystem, SpatialReferenceDirectory.Wgs84);

            (double minLon, double minLat, double maxLon, double maxLat) = Galsanex.Services.EdgeSampler.SampleEdges(
                extent.MinX, extent.MinY, extent.MaxX, extent.MaxY,
                (x, y) => transform.MathTransform.Transform(x, y));

            // EdgeSampler returns longitude-first values; the box constructor takes latitude
            // first, hence the reordering.
            return new GeographicBoundingBox(minLat, minLon, maxLat, maxLon);
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Failed to transform source extent to WGS84 for area-of-use check");
            // Any failure, including an extent outside the projection's valid range, returns null
            // rather than throwing to the caller.
            return null;
        }
    }

    /// <summary>
    /// Detaches the source's spatial services for the duration of the read, so enumeration does not
    /// reproject, and restores them once the read has completed.
    /// </summary>
    private static async Task<RawPreviewGeometry> ReadRawInternal(IImportableSource source, bool extentOnly, int featureThreshold, int? recordCap, IProgressNotifier? progress, ILogger? logger, CancellationToken cancellationToken)
    {
        ISpatialReferenceServices? savedSpatialServices = source.SpatialServices;
        // Services are cleared before any read so GetRecords yields coordinates in the source's
        // native system; the finally block restores them even when the read throws or is
        // cancelled.
        source.SpatialServices = null;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            IReadOnlyList<ImportableField>? fields = await source.GetFields().ConfigureAwait(false);
            // Only the first geometry-typed field is previewed; a source without one returns the
            // empty result.
            ImportableField? geoField = fields?.FirstOrDefault(f => f.DataType == DataType.GeoSpatial);
            if (geoField is null) return RawPreviewGeometry.Empty;

            int recordCount;
            bool outline;
            if (extentOnly)
            {
                recordCount = 0;
                outline = false;
            }
            else
            {
                (recordCount, outline) = await DetermineOutline(source, featureThreshold, logger).ConfigureAwait(false);
            }

            var accumulator = new RawPreviewAccumulator();
            var factory = GeometryFactory.Default;

            // All records are read in one pass; outline was decided beforehand so only hull
            // coordinates or only geometries are kept.
            int recordsRead = await EnumerateRecords(source, geoField, extentOnly, outline, recordCap, recordCount, progress, accumulator, factory, logger, cancellationToken).ConfigureAwait(false);

            // Extent-only reads skip the final progress update and hull building, returning only
            // the extent and error count.
            if (extentOnly) return new RawPreviewGeometry { RawExtent = accumulator.Extent, GeometryErrorCount = accumulator.ErrorCount };

            progress?.UpdateProgress(Progress.Complete);
            logger?.LogDebug("Import preview raw read: {Records} records, {Features} features, {Errors} parse error(s), outline={Outline}, {Elapsed} ms",
                recordsRead, accumulator.FeatureCount, accumulator.ErrorCount, outline, stopwatch.ElapsedMilliseconds);
            return BuildRawPreview(accumulator, outline, factory, logger);
        }
        finally
        {
            // Restored after the read so the source is left with the services it had before,
            // including when ReadRaw is awaited before Read assigns new ones.
            source.SpatialServices = savedSpatialServices;
        }
    }

    /// <summary>
    /// Decides before enumeration whether the preview is an outline (more records than
    /// <paramref name="featureThreshold"/>) or full detail, so the single enumeration pass knows whether to
    /// accumulate a hull or every geometry.
    /// </summary>
    private static async Task<(int RecordCount, bool Outline)> DetermineOutline(IImportableSource source, int featureThreshold, ILogger? logger)
    {
        int recordCount;
        try
        {
            recordCount = await source.GetRecordCount().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Unknown count: fall back to the bounded outline rather than full detail.
            logger?.LogDebug(ex, "Failed to determine record count for import preview; assuming outline");
            // One above the threshold forces outline mode, so an unknown count never keeps every
            // geometry in memory.
            recordCount = featureThreshold + 1;
        }
        // A count equal to the threshold still gets full detail; only strictly greater counts
        // become an outline.
        return (recordCount, recordCount > featureThreshold);
    }

    /// <summary>
    /// Enumerates the source's records into <paramref name="accumulator"/> and returns the number of
    /// records read (for the caller's logging).
    /// </summary>
    private static async Task<int> EnumerateRecords(IImportableSource source, ImportableField geoField, bool extentOnly, bool outline, int? recordCap, int recordCount, IProgressNotifier? progress, RawPreviewAccumulator accumulator, GeometryFactory factory, ILogger? logger, CancellationToken cancellationToken)
    {
        int recordsRead = 0;
        // Updates about once per 1% of records; for 250 records 250 / 100 = 2, so every second
        // record reports. Max keeps the divisor at least 1 for counts under 100, avoiding modulo
        // by zero.
        int progressInterval = Math.Max(1, recordCount / 100);

        try
        {
            // Cancellation surfaces here as an exception and is caught below like a read failure,
            // so a cancelled read still returns what was gathered.
            await foreach (IImportableRecord record in source.GetRecords().WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                // Records that do not expose parsed fields are counted toward the cap and progress
                // but contribute no geometry.
                if (record is IParsedFieldImportableRecord parsedRecord)
                    await ProcessRecordGeometries(parsedRecord, geoField, extentOnly, outline, accumulator, factory, logger, cancellationToken).ConfigureAwait(false);

                recordsRead++;
                // recordCount is 0 in extent-only mode and may be 0 from the source, so progress
                // is only reported when a ratio can be formed.
                if (!extentOnly && progress is not null && recordCount > 0 && recordsRead % progressInterval == 0)
                    progress.UpdateProgress(Progress.FromRatio(recordsRead, recordCount));

                // The cap is checked after counting, so a cap of 500 stops after exactly 500
                // records; a null cap reads the whole source.
                if (recordCap.HasValue && recordsRead >= recordCap.Value) break;
            }
        }
        catch (Exception ex)
        {
            // A source read failure mid-file stops enumeration here, exactly like the record cap — every
            // record read before the failure is still previewed.
            accumulator.ErrorCount++;
            logger?.LogWarning(ex, "Import preview stopped early after a source read error near record {Record}; previewing the {Features} feature(s) read so far",
                recordsRead, accumulator.FeatureCount);
        }

        return recordsRead;
    }

    private static async Task ProcessRecordGeometries(IParsedFieldImportableRecord parsedRecord, ImportableField geoField, bool extentOnly, bool outline, RawPreviewAccumulator accumulator, GeometryFactory factory, ILogger? logger, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (ImportableGeometry? importableGeometry in parsedRecord.GetGeometry(geoField.Name).WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                string? geoJson = importableGeometry?.GeoJson;
                // Null geometries and empty GeoJSON are skipped without counting as errors.
                if (string.IsNullOrEmpty(geoJson)) continue;
                AccumulateGeometry(geoJson, extentOnly, outline, accumulator, factory, logger);
            }
        }
        catch (Exception ex)
        {
            // A failure reading one record's geometry skips only that record rather than the whole read.
            accumulator.ErrorCount++;
            logger?.LogDebug(ex, "Skipping record with unreadable geometry while reading import source for preview");
        }
    }

    private static void AccumulateGeometry(string geoJson, bool extentOnly, bool outline, RawPreviewAccumulator accumulator, GeometryFactory factory, ILogger? logger)
    {
        try
        {
            Geometry? nts = GeoJson.FromGeoJson(geoJson);
            // Null or empty geometries are skipped without counting as errors or features.
            if (nts is null || nts.IsEmpty) return;

            // The extent includes every parsed geometry, even in extent-only mode, so bounds are
            // known without keeping any geometry.
            accumulator.AddExtent(nts.EnvelopeInternal);
            if (extentOnly) return;

            accumulator.FeatureCount++;
            if (outline) AccumulateHull(nts, accumulator.HullCoordinates, factory);
            else accumulator.RawGeometries.Add(nts);
        }
        catch (Exception ex)
        {
            accumulator.ErrorCount++;
            logger?.LogDebug(ex, "Skipping unparseable geometry while reading import source for preview");
        }
    }

    private static RawPreviewGeometry BuildRawPreview(RawPreviewAccumulator accumulator, bool outline, GeometryFactory factory, ILogger? logger)
    {
        IReadOnlyList<Coordinate> hullCoordinates = Array.Empty<Coordinate>();
        if (outline && accumulator.HullCoordinates.Count > 0)
        {
            try
            {
                // Hull coordinates are reduced to the final hull's ring here, so Project only
                // transforms those vertices rather than everything read.
                hullCoordinates = factory.CreateMultiPointFromCoords(accumulator.HullCoordinates.ToArray()).ConvexHull().Coordinates;
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Failed to finalize convex hull for import preview");
            }
        }

        return new RawPreviewGeometry
        {
            IsOutline = outline,
            RawGeometries = outline ? Array.Empty<Geometry>() : accumulator.RawGeometries,
            RawHullCoordinates = hullCoordinates,
            FeatureCount = accumulator.FeatureCount,
            RawExtent = accumulator.Extent,
            GeometryErrorCount = accumulator.ErrorCount,
        };
    }

    /// <summary>
    /// Appends this geometry's coordinates to the hull accumulator. Once the accumulator crosses
    /// <see cref="HullCoordinateCollapseLimit"/>, it is collapsed into its own convex hull.
    /// </summary>
    private static void AccumulateHull(Geometry nts, List<Coordinate> hullCoordinates, GeometryFactory factory)
    {
        hullCoordinates.AddRange(nts.Coordinates);
        if (hullCoordinates.Count <= HullCoordinateCollapseLimit) return;

        Coordinate[] collapsed = factory.CreateMultiPointFromCoords(hullCoordinates.ToArray()).ConvexHull().Coordinates;
        // The collapsed hull keeps every extreme point, so the final hull over all records is
        // unchanged; the list shrinks back to the hull's vertex count, which keeps it near the
        // limit no matter how many records follow.
        hullCoordinates.Clear();
        hullCoordinates.AddRange(collapsed);
    }

    private static Coordinate TransformCoordinate(Coordinate coordinate, ISpatialReferenceServices spatialServices)
    {
        (double x, double y, double z) = spatialServices.Transform(coordinate.X, coordinate.Y, coordinate.Z);
        // A NaN Z means the transform produced no height, so a 2D coordinate is built instead of a
        // CoordinateZ.
        return double.IsNaN(z) ? new Coordinate(x, y) : new CoordinateZ(x, y, z);
    }

    private static IGeometry? TryConvert(string geoJson, ILogger? logger)
    {
        try
        {
            return new GeospatialValue(geoJson, null, null, null, null, null).DeserializeGeometry();
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Failed to convert preview geometry to IGeometry");
            return null;
        }
    }

    /// <summary>
    /// Transforms every coordinate of a geometry through the spatial reference services. A NaN Z from the
    /// transform is not written back, so sequences without Z keep none.
    /// </summary>
    private sealed class CoordinateTransformFilter : ICoordinateSequenceFilter
    {
        private readonly ISpatialReferenceServices _services;

        public CoordinateTransformFilter(ISpatialReferenceServices services) => _services = services;

        /// <summary>
        /// Never done, so every coordinate of every sequence is visited.
        /// </summary>
        public bool Done => false;
        /// <summary>
        /// Reporting a change makes NTS recompute cached envelopes after the in-place edit.
        /// </summary>
        public bool GeometryChanged => true;

        public void Filter(CoordinateSequence seq, int i)
        {
            double x = seq.GetX(i);
            double y = seq.GetY(i);
            double z = seq.GetZ(i);
            (x, y, z) = _services.Transform(x, y, z);
            seq.SetX(i, x);
            seq.SetY(i, y);
            // SetZ is skipped on NaN so sequences without a Z dimension are not given one.
            if (!double.IsNaN(z))
                seq.SetZ(i, z);
        }
    }

    /// <summary>
    /// Mutable accumulator for one pass of <see cref="ReadRawInternal"/>: the running extent, the geometries
    /// or hull coordinates, and the feature and error counts.
    /// </summary>
    private sealed class RawPreviewAccumulator
    {
        /// <summary>
        /// Starting at the opposite extremes lets the first envelope set every bound; _anyExtent
        /// tells that state apart from a real extent.
        /// </summary>
        private double _minX = double.MaxValue;
        private double _minY = double.MaxValue;
        private double _maxX = double.MinValue;
        private double _maxY = double.MinValue;
        private bool _anyExtent;

        public List<Geometry> RawGeometries { get; } = new();
        public List<Coordinate> HullCoordinates { get; } = new();
        public int FeatureCount { get; set; }
        public int ErrorCount { get; set; }

        public CoordinateExtent? Extent => _anyExtent ? new CoordinateExtent(_minX, _minY, _maxX, _maxY) : null;

        public void AddExtent(Envelope env)
        {
            _minX = Math.Min(_minX, env.MinX);
            _minY = Math.Min(_minY, env.MinY);
            _maxX = Math.Max(_maxX, env.MaxX);
            _maxY = Math.Max(_maxY, env.MaxY);
            _anyExtent = true;
        }
    }
}
