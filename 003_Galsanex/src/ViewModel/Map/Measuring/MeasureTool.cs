/*
 * Lists the measuring tools: distance, circle, polygon and path.
 */
namespace Galsanex.ViewModel.Map.Measuring;

public enum MeasureTool
{
    Distance,
    Circle,
    Polygon,
    Path
}
