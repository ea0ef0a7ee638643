/*
 * Extension methods turn stored geospatial trait values into point, line or polygon objects, and
 * rewrite their GeoJSON heights for a vertical datum. GetGeospatialType picks the shape from trait
 * metadata or by scanning the GeoJSON text, and DeserializeGeometry dispatches on that choice.
 * Each per-shape deserializer first returns a result already held in the value's Cache. Next it
 * tries GNSS positions from MetaDataJson when that text looks like GNSS data, then falls back to
 * GeoJSON parsed by one shared reader, storing most results back in Cache.
 */
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Newtonsoft.Json;
using NetTopologySuite.IO;
using System;
using System.Diagnostics;
using System.Linq;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Model;

public static class GeospatialTraitDataExtensions
{
	/// <summary>
	/// The third argument is the dimension, so Z heights survive parsing.
	/// </summary>
	private static readonly GeoJsonReader GeoJsonReader = new GeoJsonReader(NetTopologySuite.Geometries.GeometryFactory.Default, new JsonSerializerSettings(), 3);

    /// <summary>
    /// The shape is chosen for the whole trait data, but only the value at index is deserialized. A
    /// LocationOnly, Default or undetermined type throws NotSupportedException.
    /// </summary>
    public static IGeometry DeserializeGeometry(this GeoSpatialTraitData geoSpatialData, int index)
    {
	    if (geoSpatialData is null)
			return null;

	    var geospatialType = GetGeospatialType(geoSpatialData);
	    switch (geospatialType)
	    {
		    case GeoSpatialValueTypes.Point:
				return DeserializePoint(geoSpatialData, index);
		    case GeoSpatialValueTypes.Line:
				return DeserializeLine(geoSpatialData, index);
		    case GeoSpatialValueTypes.Polygon:
				return DeserializePolygon(geoSpatialData, index);
		    default:
			    throw new NotSupportedException($"Unsupported geospatial value type {geospatialType}");
	    }
    }

    /// <summary>
    /// Unlike the trait-level overload, LocationOnly is read as a point. A null value, or GeoJSON
    /// whose type isn't detected, gives a null type and lands in the ArgumentOutOfRangeException
    /// branch.
    /// </summary>
    public static IGeometry? DeserializeGeometry(this GeospatialValue? value)
    {
	    switch (value.GetGeospatialType())
	    {
		    case GeoSpatialValueTypes.LocationOnly:
		    case GeoSpatialValueTypes.Point:
			    return value.DeserializePoint();
		    case GeoSpatialValueTypes.Line:
			    return value.DeserializeLine();
		    case GeoSpatialValueTypes.Polygon:
			    return value.DeserializePolygon();
		    default:
			    throw new ArgumentOutOfRangeException();
	    }
    }

    public static GeoSpatialValueTypes? GetGeospatialType(this GeoSpatialTraitData? geoSpatialData)
    {
	    // With exactly one value, that value's GeoJSON text decides and its result is returned
	    // even when null. Otherwise the sources are tried in order: the data's ValueType, then the
	    // parent trait's ValueType cast by number, then the GeoJSON of GeoValue.
	    if (geoSpatialData is {ValuesCount: 1})
				return GetGeospatialType(geoSpatialData.GeoValue);
			

	    //First, rely on the value type as specified in the GeoSpatialTraitData
	    if (geoSpatialData?.ValueType is not null)
		    return geoSpatialData.ValueType;

	    //second, rely on the data type as specified in the parent trait itself 
	    if (geoSpatialData?.Trait?.ValueType is { } valueType)
				return (GeoSpatialValueTypes)valueType;
				

	    //if all else fails, try to get it from the value itself...
	    if (geoSpatialData is not null)
		    return GetGeospatialType(geoSpatialData.GeoValue);

			return null;
    }

    /// <summary>
    /// Substrings match case-insensitively anywhere in the text, so order matters and "polygon"
    /// also claims MultiPolygon. "LineString" is caught by the quoted test, while
    /// {"type":"MultiLineString"} misses it and "point", and reaches the "linestring" test. A
    /// collection gives Default only when none of the earlier words appear.
    /// </summary>
    public static GeoSpatialValueTypes? GetGeospatialType(this GeospatialValue? geoValue)
    {
	    if (geoValue == null)
		    return null;

	    if (string.IsNullOrEmpty(geoValue.GeoJson)) return null;
	    if (geoValue.GeoJson.Contains("polygon", StringComparison.OrdinalIgnoreCase))
		    return GeoSpatialValueTypes.Polygon;

	    if (geoValue.GeoJson.Contains("\"line", StringComparison.OrdinalIgnoreCase))
		    return GeoSpatialValueTypes.Line;

	    if (geoValue.GeoJson.Contains("point", StringComparison.OrdinalIgnoreCase))
		    return GeoSpatialValueTypes.Point;

	    if (geoValue.GeoJson.Contains("linestring", StringComparison.OrdinalIgnoreCase))
		    return GeoSpatialValueTypes.Line;

	    if (geoValue.GeoJson.Contains("collection", StringComparison.OrdinalIgnoreCase))
		    return GeoSpatialValueTypes.Default;

	    return null;
    }

    //Handle both Polygon and MultiPolygon in some capacity. Supports only one polygon at this time. Perimeter field is Polygon
    public static Polygon3D? DeserializePolygon(this GeoSpatialTraitData? traitData, int index)
    {
	    // A null traitData gives null; otherwise index has to lie within Values.
	    return traitData?.Values[index].DeserializePolygon();
    }

    /// <summary>
    /// A cache holding another shape type is ignored and replaced. Any exception while reading GNSS
    /// metadata is only traced and falls through to GeoJSON. On the GeoJSON path only
    /// ArgumentException becomes null; other failures propagate.
    /// </summary>
    public static Polygon3D? DeserializePolygon(this GeospatialValue geoValue)
    {
        if (geoValue == null)
            return null;

        var cachedValue = geoValue.Cache?.Tag as Polygon3D;
        if (cachedValue is not null)
            return cachedValue;

        if (geoValue.MetaDataJson is not null)
        {
            try
            {
                GnssPosition[]? gnssPositions = null;

                if (HasGnssPositionAttributes(geoValue.MetaDataJson))
                {
                    gnssPositions = DeserializeJson<GnssPosition[]>(geoValue.MetaDataJson);
                }

                if (gnssPositions is not null)
                {
	                // Closes the ring: A, B, C with C different from A becomes A, B, C, A. Closed
	                // and empty lists are left as they are.
	                if (gnssPositions.Length > 0 && gnssPositions.FirstOrDefault() != gnssPositions.LastOrDefault())
			                //Loop back to the first vertex to complete the polygon perimeter, if needed.
			                gnssPositions = gnssPositions.Append(gnssPositions.FirstOrDefault()).ToArray();

	                // Cast throws if a position isn't a Point3D at run time; the catch below
	                // traces that.
	                var polygon3D = new Polygon3D(gnssPositions.Cast<Point3D>().ToList());
                    //Cache the result
                    geoValue.Cache = new GeospatialValue.GeospatialValueCache(polygon3D);

                    return polygon3D;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.Message);
            }
        }

        try
        {
			cachedValue = DeserializeAsPolygon(geoValue.GeoJson);
			geoValue.Cache = new GeospatialValue.GeospatialValueCache(cachedValue);
            return cachedValue;
        }
        catch (ArgumentException ae)
        {
            Trace.TraceWarning(ae.Message);
            return null;
        }
    }

    private static Polygon3D DeserializeAsPolygon(string geoJson)
    {
        var deserializedJson = DeserializeJson<NetTopologySuite.Geometries.Geometry>(geoJson);
        return ConvertGeometryToPolygon(deserializedJson);
	}

    /// <summary>
    /// GeoJSON keeps longitude in X and latitude in Y, and GnssPosition receives Y, X, Z in that
    /// order. A Polygon keeps only its exterior ring, so holes are dropped. A MultiPolygon keeps
    /// only its first polygon's ring and throws if it has none. Any other geometry, or an empty
    /// ring, uses all its coordinates unclosed.
    /// </summary>
    private static Polygon3D ConvertGeometryToPolygon(NetTopologySuite.Geometries.Geometry polygon)
    {
	    GnssPosition[] polygonCoordinates;
        if (polygon is NetTopologySuite.Geometries.Polygon ntsPolygon && ntsPolygon.ExteriorRing?.Count > 0)
        {
            polygonCoordinates = ntsPolygon.ExteriorRing.Coordinates.Select(pos => new GnssPosition(pos.Y, pos.X, pos.Z)).ToArray();
        }
        else if (polygon is NetTopologySuite.Geometries.MultiPolygon ntsMultiPolygon)
        {
            polygonCoordinates = ntsMultiPolygon.Geometries.OfType<NetTopologySuite.Geometries.Polygon>().First().ExteriorRing.Coordinates.Select(pos => new GnssPosition(pos.Y, pos.X, pos.Z)).ToArray();
        }
        else
        {
            polygonCoordinates = polygon.Coordinates.Select(pos => new GnssPosition(pos.Y, pos.X, pos.Z)).ToArray();
        }

		return new Polygon3D(polygonCoordinates.Cast<Point3D>().ToList());
	}

    //We reserve the Line type for only GeoJson lines. No sense in returning a Line type unless the geojson represents such.
    public static Line3D? DeserializeLine(this GeoSpatialTraitData? traitData, int index)
    {
        return traitData?.Values[index].DeserializeLine();
    }

    /// <summary>
    /// The order is cached Line3D, then GNSS metadata, then GeoJSON, and vertices are never closed.
    /// The GeoJSON fallback takes every coordinate of any geometry, so a polygon string yields its
    /// ring as a line, and errors there aren't caught.
    /// </summary>
    public static Line3D DeserializeLine(this GeospatialValue geoValue)
    {
        var cachedValue = geoValue.Cache?.Tag as Line3D;
        if (cachedValue is not null)
            return cachedValue;
        
        if (geoValue.MetaDataJson is not null)
        {
	        //Try to deserialize the vertices as GnssPositions from metadata
            try
            {
                if (HasGnssPositionAttributes(geoValue.MetaDataJson))
                {
                    GnssPosition[] vertices = DeserializeJson<GnssPosition[]>(geoValue.MetaDataJson);
                    var line3D = new Line3D(vertices);
                    geoValue.Cache = new(line3D);
                    return line3D;

				}
            }
            catch (Exception ex)
            {
	            Trace.TraceWarning(ex.Message);
            }
        }
		var deserializedJson = DeserializeJson<NetTopologySuite.Geometries.Geometry>(geoValue.GeoJson);
		var parsedGnssPosition = deserializedJson.Coordinates.Select(p => new GnssPosition(p.Y, p.X, p.Z)).ToArray();
		var line = new Line3D(parsedGnssPosition);
		geoValue.Cache = new(line);
        return line;
    }

    /// <summary>
    /// A single GNSS position from metadata is cached and returned. The GeoJSON fallback builds an
    /// uncached Point3D from the first coordinate in X, Y, Z order. Empty GeoJSON falls back to the
    /// BoundingBox centre, and null results if there is no box.
    /// </summary>
    public static Point2D? DeserializePoint(this GeospatialValue geoValue)
    {
        if (geoValue is null)
            return null;

        var cachedValue = geoValue.Cache?.Tag as Point2D;
        if (cachedValue is not null)
            return cachedValue;

        if (geoValue.MetaDataJson is not null)
        {
            try
            {
                //First, we check the store the Deserialize MetaData as a GnssPosition
                if (HasGnssPositionAttributes(geoValue.MetaDataJson))
                {
                    GnssPosition parsedGnssPosition = DeserializeJson<GnssPosition>(geoValue.MetaDataJson);

                    geoValue.Cache = new(parsedGnssPosition);

                    return parsedGnssPosition;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.Message);
            }
        }

        //Next, we try to Deserialize it as a Point3D from GeoJson
        var geoJson = geoValue.GeoJson;
        var deserializedJson = !string.IsNullOrEmpty(geoJson) ? DeserializeJson<NetTopologySuite.Geometries.Geometry>(geoJson) : null;
        if (deserializedJson is not null)
            return new Point3D(deserializedJson.Coordinate.X, deserializedJson.Coordinate.Y, deserializedJson.Coordinate.Z);

        return geoValue.BoundingBox != null ? new Point2D(geoValue.BoundingBox.Center.Item1, geoValue.BoundingBox.Center.Item2) : null;
    }

    public static Point2D? DeserializePoint(this GeoSpatialTraitData traitData, int index)
    {
        return traitData.Values[index].DeserializePoint();
    }

    private static bool HasGnssPositionAttributes(string jsonValue)
    {
        // Case-sensitive text test needing a brace, a capital Z and one of three property names.
        // {"X":1,"Y":2,"Z":3} fails, so such metadata counts as not GNSS.
        return jsonValue.Contains("{") && jsonValue.Contains("Z") && (jsonValue.Contains("TimeStamp") || jsonValue.Contains("FixType") || jsonValue.Contains("EstimatedHorizontalError")); 
    }

    private static T? DeserializeJson<T>(string json) where T : class
    {
        return GeoJsonReader.Read<T>(json);
    }

    /// <summary>
    /// True when the first value carries the GNSS positions it was measured with.
    /// </summary>
    public static bool HasGnssMetaData(this GeoSpatialTraitData? geoSpatialData)
    {
        var metaDataJson = geoSpatialData?.GeoValue?.MetaDataJson;
        return !string.IsNullOrEmpty(metaDataJson) && HasGnssPositionAttributes(metaDataJson);
    }

    /// <summary>
    /// The GNSS metadata of the first value as compact JSON, with null members left out, ready to
    /// be written raw into another JSON document.
    /// </summary>
    public static string GetCleanGnssMetaDataJson(this GeoSpatialTraitData geoSpatialData)
    {
        var token = Newtonsoft.Json.Linq.JToken.Parse(geoSpatialData.GeoValue.MetaDataJson);
        // Null-valued properties at any depth are listed before removal, so the tree isn't changed
        // while the query walks it. {"A":1,"B":null,"C":{"D":null}} becomes {"A":1,"C":{}}. Nulls
        // inside arrays have no property parent and stay.
        foreach (var nullProperty in token.SelectTokens("$..*").OfType<Newtonsoft.Json.Linq.JValue>()
                     .Where(v => v.Type == Newtonsoft.Json.Linq.JTokenType.Null && v.Parent is Newtonsoft.Json.Linq.JProperty)
                     .Select(v => (Newtonsoft.Json.Linq.JProperty)v.Parent!).ToList())
        {
            nullProperty.Remove();
        }

        return token.ToString(Formatting.None);
    }

    /// <summary>
    /// The stored GeoJSON with heights in <paramref name="verticalDatum"/>. Heights are stored as sea
    /// level altitudes; an ellipsoidal datum adds, vertex by vertex, the geoid height of the GNSS
    /// position in the metadata (a closing polygon vertex takes the first position's). Other datums,
    /// and values without GNSS positions, give the stored GeoJSON.
    /// </summary>
    public static string ToGeoJsonWithVerticalDatum(this GeospatialValue geoValue, DorneBex.DataSync.Template.VerticalDatum verticalDatum)
    {
        var geoJson = geoValue.GeoJson;
        // Any other datum, or a value lacking GeoJSON or GNSS-looking metadata, returns the stored
        // text.
        if (verticalDatum != DorneBex.DataSync.Template.VerticalDatum.Ellipsoid || string.IsNullOrEmpty(geoJson)
            || string.IsNullOrEmpty(geoValue.MetaDataJson) || !HasGnssPositionAttributes(geoValue.MetaDataJson))
        {
            return geoJson;
        }

        // A single metadata object is wrapped in an array so the loop can index it like a list.
        var positions = geoValue.MetaDataJson.TrimStart().StartsWith("[")
            ? DeserializeJson<GnssPosition[]>(geoValue.MetaDataJson)
            : new[] { DeserializeJson<GnssPosition>(geoValue.MetaDataJson)! };
        var geometry = DeserializeJson<NetTopologySuite.Geometries.Geometry>(geoJson);
        if (positions is not { Length: > 0 } || geometry is null)
        {
            return geoJson;
        }

        var coordinates = geometry.Coordinates;
        for (var i = 0; i < coordinates.Length; i++)
        {
            // Positions are reused cyclically. A closed polygon with five coordinates and four
            // positions maps coordinate 4 to position 0.
            var geoidHeight = positions[i % positions.Length]?.GeoidHeight;
            // Null or NaN geoid heights and NaN Z values are skipped. Otherwise Z 100.0 with geoid
            // height 25.5 becomes 125.5.
            if (geoidHeight is double separation && !double.IsNaN(separation) && !double.IsNaN(coordinates[i].Z))
            {
                coordinates[i].Z += separation;
            }
        }

        // Coordinates were edited in place, so cached derived data such as the envelope must be
        // reset before serializing.
        geometry.GeometryChanged();
        using var writer = new System.IO.StringWriter();
        GeoJsonSerializer.Create(new JsonSerializerSettings(), NetTopologySuite.Geometries.GeometryFactory.Default, 3).Serialize(writer, geometry);
        return writer.ToString();
    }
}
