/*
 * Holds one legacy geospatial trait-data row from the GeoSpatialTraitData table and converts it
 * into a GeospatialValue for the current model. ToGeoValue parses the stored JSON strings and
 * passes the four nullable bounds through unchanged. The other members provide record equality,
 * copying and printing over these six columns on top of the inherited OldTraitData members.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage.Migration
{
    [TableAttribute("GeoSpatialTraitData")]
    public record OldGeoSpatialTraitData : OldTraitData
    {
        public string? Value { get; set; }
        public string? RawData { get; set; }
        public double? MinLatitude { get; set; }
        public double? MinLongitude { get; set; }
        public double? MaxLatitude { get; set; }
        public double? MaxLongitude { get; set; }

        /// <summary>
        /// Value is expected to be non-null JSON. RawData is parsed only when it contains '{', so a
        /// plain string, or an array such as "[1,2]", yields null. The bounds are passed longitude
        /// first (MinLongitude, MinLatitude, MaxLongitude, MaxLatitude), which differs from the
        /// order in which the properties are declared.
        /// </summary>
        public GeospatialValue ToGeoValue() => new
            GeospatialValue(JsonConvert.DeserializeObject(Value!)!, RawData != null && RawData.Contains('{') ? JsonConvert.DeserializeObject(RawData) : null, MinLongitude, MinLatitude, MaxLongitude, MaxLatitude);

        /// <inheritdoc />
        public override string ToString()
        {
            // Produces "OldGeoSpatialTraitData { members }"; the space before the brace is added
            // only when PrintMembers reports output, which this override always does.
            var builder = new System.Text.StringBuilder();
            builder.Append("OldGeoSpatialTraitData");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        /// <inheritdoc />
        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            // Base members print first, followed by a comma only when the base wrote any.
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append("Value = ");
            // Strings are appended as they are, and a null string appends nothing.
            builder.Append(Value);
            builder.Append(", RawData = ");
            builder.Append(RawData);
            builder.Append(", MinLatitude = ");
            builder.Append(MinLatitude.ToString());
            builder.Append(", MinLongitude = ");
            builder.Append(MinLongitude.ToString());
            builder.Append(", MaxLatitude = ");
            builder.Append(MaxLatitude.ToString());
            builder.Append(", MaxLongitude = ");
            builder.Append(MaxLongitude.ToString());
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Uses the same multiply-and-add chain over the base hash and all six properties that
            // Equals compares, so equal records hash equally.
            var __HASH__CODE__ =
                (((((base.GetHashCode() * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Value!)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(RawData!)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(MinLatitude!)) * -1521134295 +
                 EqualityComparer<double?>.Default.GetHashCode(MinLongitude!)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(MaxLatitude!)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(MaxLongitude!);
            return __HASH__CODE__;
        }

        /// <inheritdoc />
        public virtual bool Equals(OldGeoSpatialTraitData? other) => ReferenceEquals(this, other) || base.Equals(other) && EqualityComparer<string?>.Default.Equals(Value, other.Value) && EqualityComparer<string?>.Default.Equals(RawData, other.RawData) &&
                                                                     EqualityComparer<double?>.Default.Equals(MinLatitude, other.MinLatitude) && EqualityComparer<double?>.Default.Equals(MinLongitude, other.MinLongitude) && EqualityComparer<double?>.Default.Equals(MaxLatitude, other.MaxLatitude) &&
                                                                     EqualityComparer<double?>.Default.Equals(MaxLongitude, other.MaxLongitude);

        /// <inheritdoc />
        protected OldGeoSpatialTraitData(OldGeoSpatialTraitData original) : base(original)
        {
            // Used by with expressions: the base state is copied first, then all six values.
            Value = original.Value;
            RawData = original.RawData;
            MinLatitude = original.MinLatitude;
            MinLongitude = original.MinLongitude;
            MaxLatitude = original.MaxLatitude;
            MaxLongitude = original.MaxLongitude;
        }
    }
}
