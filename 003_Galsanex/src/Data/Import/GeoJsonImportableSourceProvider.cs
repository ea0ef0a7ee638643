using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DorneBex.Core.IO;
using Newtonsoft.Json;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Tells GeoJSON content apart from other JSON, for files whose extension is plain .json.
    /// </summary>
    public partial class GeoJsonImportableSourceProvider
    {
        /// <summary>
        /// The "type" values a GeoJSON document may have at its top level.
        /// </summary>
        private static readonly HashSet<string> GeoJsonTypes = new(StringComparer.Ordinal)
        {
            "FeatureCollection", "Feature", "Point", "MultiPoint", "LineString", "MultiLineString",
            "Polygon", "MultiPolygon", "GeometryCollection"
        };

        /// <summary>
        /// A missing or unreadable file does not look like GeoJSON.
        /// </summary>
        public static bool LooksLikeGeoJson(FilePath filePath)
        {
            if (!filePath.Exists)
                return false;

            using var stream = File.OpenRead(filePath.FullPath);
            return LooksLikeGeoJson(stream);
        }

        /// <summary>
        /// True when the content is a JSON object whose top-level "type" is a GeoJSON type. The
        /// position of a seekable stream is put back, so the stream can still be imported.
        /// </summary>
        public static bool LooksLikeGeoJson(Stream stream)
        {
            var start = stream.CanSeek ? stream.Position : 0;
            try
            {
                using var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8, true, 1024, leaveOpen: true));
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                    return false;

                while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
                {
                    if ((string)reader.Value! == "type")
                        return reader.Read() && reader.TokenType == JsonToken.String && GeoJsonTypes.Contains((string)reader.Value!);

                    reader.Read();
                    reader.Skip();
                }

                return false;
            }
            catch (JsonException)
            {
                return false;
            }
            finally
            {
                if (stream.CanSeek)
                    stream.Position = start;
            }
        }
    }
}
