/*
 * A contract that takes one GnssPosition and returns a GnssPositionFilterResult for it.
 */
using GARRINIX.Geometry;

namespace GARRINIX.Positioning
{
    public interface IGnssPositionFilter
    { 
        GnssPositionFilterResult Filter(GnssPosition position);
    }
}
