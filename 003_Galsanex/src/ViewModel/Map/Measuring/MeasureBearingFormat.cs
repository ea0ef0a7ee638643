/*
 * Lists the formats in which a measured bearing can be shown.
 */
namespace Galsanex.ViewModel.Map.Measuring;

public enum MeasureBearingFormat
{
    Quadrant,
    QuadrantDms,
    Azimuth
}
