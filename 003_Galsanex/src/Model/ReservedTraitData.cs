using System;
using System.Globalization;
using System.Linq;
using Galsanex.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model
{
    /// <summary>
    /// Which trait data class each data type is held in, the icon a geometry type starts with, and
    /// conversion of trait data from one data type to another.
    /// </summary>
    public static class ReservedTraitData
    {
        /// <summary>
        /// Data types without a class of their own are held as GenericTraitData.
        /// </summary>
        public static Type GetTableType(DataType dataType) => dataType switch
        {
            DataType.String => typeof(StringTraitData),
            DataType.Number => typeof(NumberTraitData),
            DataType.Decimal => typeof(DecimalTraitData),
            DataType.Bool => typeof(BoolTraitData),
            DataType.DateTime => typeof(DateTimeTraitData),
            DataType.Link => typeof(LinkTraitData),
            DataType.GeoSpatial => typeof(GeoSpatialTraitData),
            DataType.Blob => typeof(BlobTraitData),
            DataType.Attachment => typeof(AttachmentTraitData),
            _ => typeof(GenericTraitData),
        };

        /// <summary>
        /// Lines and paths start with the line icon, areas with the polygon icon, the rest with the point icon.
        /// </summary>
        public static int GetDefaultGeometryIcon(GeoSpatialValueTypes valueType) => valueType switch
        {
            GeoSpatialValueTypes.Line or GeoSpatialValueTypes.Path => (int)AppIcon.Line,
            GeoSpatialValueTypes.Polygon or GeoSpatialValueTypes.PolyArea => (int)AppIcon.Polygon,
            _ => (int)AppIcon.Point,
        };

        /// <summary>
        /// Converts the values to the given data type through their text; false when a value does not
        /// read as that type or the type takes no converted values.
        /// </summary>
        public static bool TryConvertDataType(TraitDataBase traitData, DataType dataType, out TraitDataBase converted)
        {
            converted = null!;
            var texts = traitData is DateTimeTraitData dates
                ? dates.Values.Select(d => d.ToString("o", CultureInfo.InvariantCulture)).ToArray()
                : traitData.AsStringValues().ToArray();
            var trait = traitData.Trait;
            switch (dataType)
            {
                case DataType.String:
                    converted = new StringTraitData(trait, traitData.DisplayText, texts);
                    return true;
                case DataType.Number:
                    var numbers = new long[texts.Length];
                    for (var i = 0; i < texts.Length; i++)
                    {
                        if (!long.TryParse(texts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[i]))
                        {
                            if (!double.TryParse(texts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                                return false;
                            numbers[i] = (long)Math.Round(d);
                        }
                    }
                    converted = new NumberTraitData(trait, null, numbers);
                    return true;
                case DataType.Decimal:
                    var decimals = new double[texts.Length];
                    for (var i = 0; i < texts.Length; i++)
                    {
                        if (!double.TryParse(texts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out decimals[i]))
                            return false;
                    }
                    converted = new DecimalTraitData(trait, null, decimals);
                    return true;
                case DataType.Bool:
                    var bools = new bool[texts.Length];
                    for (var i = 0; i < texts.Length; i++)
                    {
                        if (bool.TryParse(texts[i], out bools[i]))
                            continue;
                        if (!long.TryParse(texts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                            return false;
                        bools[i] = n != 0;
                    }
                    converted = new BoolTraitData(trait, null, bools);
                    return true;
                case DataType.DateTime:
                    var times = new DateTimeOffset[texts.Length];
                    for (var i = 0; i < texts.Length; i++)
                    {
                        if (!DateTimeOffset.TryParse(texts[i], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out times[i]))
                            return false;
                    }
                    converted = new DateTimeTraitData(trait, null, times);
                    return true;
                default:
                    return false;
            }
        }
    }
}
