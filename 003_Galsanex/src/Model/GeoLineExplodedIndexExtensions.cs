/*
 * Maps each exploded index of a geo line to the data type of its value: Distance is Number and WKT
 * is String. Any other value throws ArgumentOutOfRangeException.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Model;

public static class GeoLineExplodedIndexExtensions
{
    public static DataType GetDataType(this GeoLineExplodedIndexes type) => type switch
    {
        GeoLineExplodedIndexes.Distance => DataType.Number,
        GeoLineExplodedIndexes.WKT => DataType.String,
        _ => throw new ArgumentOutOfRangeException()
    };//GetDataType()
}//GeoLineExplodedIndexExtensions()
