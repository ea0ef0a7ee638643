/*
 * Lists length units for measuring, including paired miles/feet and kilometers/meters.
 */
namespace Galsanex.ViewModel.Map.Measuring;

public enum MeasureLengthUnit
{
    MilesFeet,
    KilometersMeters,
    Feet,
    Yards,
    Miles,
    Meters,
    Kilometers
}
