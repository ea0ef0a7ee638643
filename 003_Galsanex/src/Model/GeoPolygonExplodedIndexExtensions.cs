/*
 * Maps each exploded index of a geo polygon to the data type of its value: Area and Perimeter are
 * Number and WKT is String. Any other value throws ArgumentOutOfRangeException.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Model;

public static class GeoPolygonExplodedIndexExtensions
{
    public static DataType GetDataType(this GeoPolygonExplodedIndexes type) => type switch
    {
        GeoPolygonExplodedIndexes.Area => DataType.Number,
        GeoPolygonExplodedIndexes.Perimeter => DataType.Number,
        GeoPolygonExplodedIndexes.WKT => DataType.String,
        _ => throw new ArgumentOutOfRangeException()
    };//GetDataType()
}//GeoPolygonExplodedIndexExtensions()
