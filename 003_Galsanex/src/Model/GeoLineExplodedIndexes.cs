/*
 * Distance is 0 and WKT is 1; the values come from declaration order.
 */
namespace Galsanex.Model;
public enum GeoLineExplodedIndexes
{
    Distance,
    WKT
}
