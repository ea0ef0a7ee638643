/*
 * Perimeter is 0, Area 1 and WKT 2, numbered by declaration order.
 */
namespace Galsanex.Model;
public enum GeoPolygonExplodedIndexes
{
    Perimeter,
    Area,
    WKT
}
