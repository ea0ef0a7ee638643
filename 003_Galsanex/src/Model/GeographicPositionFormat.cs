namespace Galsanex.Model;

/// <summary>
/// How geographic (angular) coordinates are shown; DecimalDegree is the zero value and the default.
/// </summary>
public enum GeographicPositionFormat
{
    DecimalDegree,
    DegreesDecimalMinutes,
}
