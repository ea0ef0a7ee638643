using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Galsanex.Data
{
    /// <summary>
    /// Geometry to and from GeoJSON text, as the geospatial trait values hold it.
    /// </summary>
    public static class GeoJson
    {
        public static string ToGeoJson(this Geometry geometry) => new GeoJsonWriter().Write(geometry);

        /// <summary>
        /// Null for the GeoJSON null; text that is not GeoJSON throws.
        /// </summary>
        public static Geometry? FromGeoJson(string geoJson) => new GeoJsonReader().Read<Geometry>(geoJson);
    }
}
