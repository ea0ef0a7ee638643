/*
 * Converts geometry between GeoPackage binary or WKB and GeoJSON-based GeospatialValue objects.
 * Convert reads binary, reprojects coordinates to WGS84 when the header names another SRS, and
 * splits collections when multi-geometry is requested. TryConvertToWkb goes the other way: it
 * parses each value's GeoJSON, picks 2D or 3D, and writes one geometry or a collection as
 * GeoPackage binary. The class is its own coordinate filter, so Geometry.Apply(this) sends each
 * coordinate through the shared SpatialReferenceServices. The transform that Filter applies
 * depends on whatever source SRID Convert or IsCoordinateSystemSupported set last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NetTopologySuite;
using LorroMex.Logging;
using GARRINIX.CoordinateSystems;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Galsanex.Data.GeoPackage;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Model;

public class GeospatialDataConverter : IGeospatialDataConverter, ICoordinateSequenceFilter
{
    private readonly ILogger _logger;
    private readonly WKBReader _reader;
    private readonly SpatialReferenceServices _spatialServices;
    private readonly GeoJsonWriter _writer;

    public GeospatialDataConverter(ISpatialReferenceDirectory spatialReferenceDirectory, ILogger logger)
    {
        _logger = logger;
        _reader = new WKBReader();
        _spatialServices = new SpatialReferenceServices(spatialReferenceDirectory, logger);
        _writer = new GeoJsonWriter();
    }

    public async Task<GeospatialValue?[]?> Convert(byte[] rawValue, GeoSpatialValueTypes? valueType)
    {
        var gpkg = StandardGeoPackageBinary.Read(rawValue);

        bool requiresTransform = false;
        // Without the GeoPackage magic, rawValue is read as plain WKB, with no reprojection and no
        // change to the source SRID.
        if (gpkg.Header.Magic.SequenceEqual(GeoPackageBinaryHeader.MagicNumber))
        {
            // This was a Standard GeoPackage or the extended version
            rawValue = gpkg.Wkb;

            // An SrsId of zero or below, or already WGS84, needs no transform.
            if (gpkg.Header.SrsId > 0 && gpkg.Header.SrsId != SpatialReferenceDirectory.Wgs84Srid)
            {
                // Need to transform from a custom/alternate SRS to ESPG 4326 which is what we store on the entity
                await _spatialServices.UpdateSourceSrid(gpkg.Header.SrsId);
                requiresTransform = true;
            }
            else if (_spatialServices.SourceSrid != SpatialReferenceDirectory.Wgs84Srid)
            {
                // Revert back to ESPG 4326 as that is what we need for the rest of this method to work
                await _spatialServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84Srid);
            }
        }

        var geometry = _reader.Read(rawValue);

        if (requiresTransform)
        {
            geometry.Apply(this);
        }
        
        // NTS multi types derive from GeometryCollection. With MultiGeometry, a MultiPolygon of
        // three parts yields three values; any other case yields a one-element array.
        if (valueType == GeoSpatialValueTypes.MultiGeometry && geometry is GeometryCollection collection)
        {
            return collection.Select(ToGeospatialValue).ToArray();
        }

        var value = ToGeospatialValue(geometry);
        return new[] { value };
    }

    public bool TryConvertToWkb(GeoSpatialTraitData traitData, out byte[]? wkb)
    {
        var geometries = new List<Geometry>();

        int dimensions = 2;

        foreach (var value in traitData.Values)
        {
            if (value is null)
            {
                continue;
            }

            // The reader is built per value with a WGS84 factory and three dimensions, so Z values
            // in the GeoJSON are kept.
            var geojsonReader = new GeoJsonReader(NtsGeometryServices.Instance.CreateGeometryFactory(SpatialReferenceDirectory.Wgs84Srid),
                new JsonSerializerSettings(), 3);
            var geometry = geojsonReader.Read<Geometry>(value.GeoJson);

            if (geometry is null)
            {
                continue;
            }

            if (dimensions <= 2)
            {
                // Once we have determined that there is at least one geometry with a 3rd dimension there is
                // no going back.  GeoPackage Binary2 format only allows for 2-dimensions and Binary3 where all
                // geometries are 3D or 4D.
                if (geometry.Coordinates?.Any(c => !double.IsNaN(c.Z)) == true)
                {
                    dimensions = 3;
                }
            }

            geometries.Add(geometry);
        }

        // Every path returns true. No usable geometry gives an empty array rather than a failure.
        if (geometries.Count == 0)
        {
            wkb = Array.Empty<byte>();
            return true;
        }

        // The WKB carries Z only when a geometry above had elevation.
        var wkbWriter = new WKBWriter(ByteOrder.LittleEndian, false, dimensions == 3);

        // With MultiGeometry, even a single geometry is wrapped in a collection below.
        if (geometries.Count == 1 && traitData.ValueType != GeoSpatialValueTypes.MultiGeometry)
        {
            var geometry = geometries[0];
            // The envelope and SRID go into the GeoPackage header alongside the WKB body.
            wkb = StandardGeoPackageBinary.Write(dimensions, wkbWriter.Write(geometry), geometry.EnvelopeInternal,
                geometry.SRID);
            return true;
        }

        var collection = new GeometryCollection(geometries.ToArray());
        wkb = StandardGeoPackageBinary.Write(dimensions, wkbWriter.Write(collection), collection.EnvelopeInternal, collection.SRID);

        return true;
    }

    private GeospatialValue? ToGeospatialValue(Geometry geometry)
    {
        // The envelope's vertices span the bounding box, so a point at (3,4) gives min and max of
        // 3 and 4.
        var maxX = geometry.Envelope.Coordinates?.Max(c => c.X);
        var maxY = geometry.Envelope.Coordinates?.Max(c => c.Y);
        
        var minX = geometry.Envelope.Coordinates?.Min(c => c.X);
        var minY = geometry.Envelope.Coordinates?.Min(c => c.Y);
        
        var geojson = this._writer.Write(geometry);
        return new GeospatialValue(geojson, null, minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Apply calls this once per coordinate index, overwriting x, y and z in place with the
    /// transformed values.
    /// </summary>
    public void Filter(CoordinateSequence seq, int i)
    {
        var x = seq.GetX(i);
        var y = seq.GetY(i);
        var z = seq.GetZ(i);
        
        (x, y, z) = _spatialServices.Transform(x, y, z);
        
        seq.SetX(i, x);
        seq.SetY(i, y);
        seq.SetZ(i, z);
    }

    /// <summary>
    /// Support is probed by switching the source SRID and transforming the origin. Any exception
    /// there counts as unsupported.
    /// </summary>
    public async Task<bool> IsCoordinateSystemSupported(int srid)
    {
        var originalSrid = _spatialServices.SourceSrid;
        try
        {
            await _spatialServices.UpdateSourceSrid(srid);
            _spatialServices.Transform(0, 0);
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // The original SRID is restored whether the probe passes or fails. An exception from
            // this restore still reaches the caller.
            await _spatialServices.UpdateSourceSrid(originalSrid);
        }
        
        return true;
    }

    /// <summary>
    /// Done stays false so Apply visits every coordinate. GeometryChanged being true makes NTS drop
    /// the geometry's cached envelope.
    /// </summary>
    public bool Done => false;
    public bool GeometryChanged => true;
}
