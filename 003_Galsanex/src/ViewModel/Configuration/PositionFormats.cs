using Galsanex.Model;

namespace Galsanex.ViewModel.Configuration;

/// <summary>
/// Names of the ways a latitude/longitude can be shown, for the format pick list.
/// </summary>
public static class PositionFormats
{
    public static string ToDisplayName(GeographicPositionFormat format) => format switch
    {
        GeographicPositionFormat.DecimalDegree => "Decimal Degrees (DD)",
        GeographicPositionFormat.DegreesDecimalMinutes => "Degrees Decimal Minutes (DDM)",
        _ => format.ToString(),
    };
}
