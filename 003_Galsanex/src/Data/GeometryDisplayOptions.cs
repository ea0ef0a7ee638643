/*
 * Bit flags that choose which parts of a geometry's display text to include; Default sets all
 * seven bits, giving 127.
 */
using System;

namespace Galsanex.Data
{
    [Flags]
    public enum GeometryDisplayOptions
    {
        None = 0,
        IncludeAxis1 = 1,
        IncludeAxis2 = 2,
        IncludeElevation = 4,
        IncludeLineBreaks = 8,
        IncludeZone = 16,
        IncludeAxisLabel = 32,
        IncludeUnits = 64,
        Default = IncludeAxis1 | IncludeAxis2 | IncludeElevation | IncludeLineBreaks | IncludeZone | IncludeAxisLabel | IncludeUnits
    }
}
