/*
 * Lists area units for measuring, including automatic imperial and metric choices.
 */
namespace Galsanex.ViewModel.Map.Measuring;

public enum MeasureAreaUnit
{
    ImperialAuto,
    MetricAuto,
    SquareFeet,
    SquareYards,
    Acres,
    SquareMiles,
    SquareMeters,
    Hectares,
    SquareKilometers
}
