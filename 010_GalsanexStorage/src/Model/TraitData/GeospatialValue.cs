using System;

using Newtonsoft.Json;

using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Model.TraitData
{
    public record GeospatialValue
    {
        public const string GeoJsonProperty = "geoJson";
        public const string MaxXProperty = "maxX";
        public const string MaxYProperty = "maxY";
        public const string MinXProperty = "minX";
        public const string MinYProperty = "minY";

        /// <summary>
        /// Metadata is serialized only when present, so MetaDataJson stays null and the metaData
        /// property is omitted when writing JSON.
        /// </summary>
        public GeospatialValue(object geoJson, object metaData, double? minX, double? minY, double? maxX, double? maxY)
			: this(MetaDataBase.Serialize(geoJson), metaData == null ? null : JsonConvert.SerializeObject(metaData), minX, minY, maxX, maxY)
        { }

        /// <summary>
        /// A value without bounds.
        /// </summary>
        public GeospatialValue(string geoJson, string metaDataJson) : this(geoJson, metaDataJson, null, null, null, null)
        { }

        [JsonConstructor]
        public GeospatialValue(string geoJson, string metaDataJson, double? minX, double? minY, double? maxX, double? maxY)
        {
            // A null or empty geoJson becomes "{}", so construction never leaves GeoJson null or
            // empty.
            GeoJson = string.IsNullOrEmpty(geoJson) ? "{}" : geoJson;
            MetaDataJson = metaDataJson;
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
			MaxY = maxY;
		}

		[JsonIgnore]
		public BoundingBox BoundingBox
        {
            get
            {
                // A box is returned only when at least one X bound and one Y bound exist. A
                // missing bound copies its opposite, so the 0 fallbacks are never reached.
                // Example: MinX=3, MinY=5 with no maxima gives BoundingBox(5, 3, 5, 3), a
                // degenerate point box. Note that Y values are passed before X values.
                var minLat = MinX ?? MaxX;
                var maxLat = MinY ?? MaxY;
                if (minLat.HasValue && maxLat.HasValue)
                {
                    return new BoundingBox(MinY ?? MaxY ?? 0,
                        MinX ?? MaxX ?? 0,
                        MaxY ?? MinY ?? 0,
						MaxX ?? MinX ?? 0);
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the JSON formatted geospatial geoJson associated with this data
        /// </summary>
        [JsonProperty(GeoJsonProperty)]
        [JsonConverter(typeof(JsonStringConverter))]
        public string GeoJson { get; init; }

        /// <summary>
        /// Gets the maximum X of a bounding box
        /// </summary>
        [JsonProperty(MaxXProperty)]
        public double? MaxX { get; init; }

        /// <summary>
        /// Gets the maximum Y of a bounding box
        /// </summary>
        [JsonProperty(MaxYProperty)]
        public double? MaxY { get; init; }

        /// <summary>
        /// Gets the metadata associated with the geospatial geoJson. This should contain fields such as a name or description 
        /// for the geoJson. It is not required, so it will be null for some records.
        /// </summary>
        [JsonProperty("metaData", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(JsonStringConverter))]
        public string MetaDataJson { get; init; }

        /// <summary>
        /// Gets the minimum X of a bounding box
        /// </summary>
        [JsonProperty(MinXProperty)]
        public double? MinX { get; init; }

        /// <summary>
        /// Gets the minimum Y of a bounding box
        /// </summary>
        [JsonProperty(MinYProperty)]
        public double? MinY { get; init; }

        /// <summary>
        /// Gets the bytes representing the known well-known binary of the geoJson, if available.
        /// </summary>
        [JsonProperty("wkb", NullValueHandling = NullValueHandling.Ignore)]
        public byte[] Wkb { get; init; }

        /// <summary>
        /// Cache is excluded from JSON but still part of record equality. Two values equal in every
        /// stored field compare equal only if their caches are both null or have equal tags.
        /// </summary>
        [JsonIgnore]
        public GeospatialValueCache Cache { get; set; }

        public class GeospatialValueCache : IEquatable<GeospatialValueCache>
        {
            public GeospatialValueCache(object tag)
            {
                Tag = tag;
            }

            /// <summary>
            /// Equality depends only on Tag, so separate cache instances holding equal tags are
            /// interchangeable.
            /// </summary>
            public bool Equals(GeospatialValueCache other) => other != null && object.Equals(this.Tag, other.Tag);

            public override bool Equals(object? obj) {
                if (obj is null)                  
                    return false;

                if (ReferenceEquals(this, obj)) 
                    return true;

                // An exact type match is required, so a derived cache never equals a base one.
                return obj.GetType() == GetType() && Equals((GeospatialValueCache)obj);
            }

            /// <summary>
            /// A null Tag hashes to 0, matching Equals, which treats two null tags as equal.
            /// </summary>
            public override int GetHashCode() => Tag?.GetHashCode() ?? 0;

            /// <summary>
            /// object.Equals handles null operands, so comparing two null caches yields true.
            /// </summary>
            public static bool operator == (GeospatialValueCache left, GeospatialValueCache right) => object.Equals(left, right);

            public static bool operator != (GeospatialValueCache left, GeospatialValueCache right) => !object.Equals(left, right);

            public object Tag { get; }
		}
	}
}
