namespace Galsanex.ViewModel.Map.Measuring;

/// <summary>
/// Each member's comment names the measuring tool it applies to, and whether it is a count.
/// </summary>
public enum MeasureQuantity
{
    Distance,           // linear, selected segment
    TotalLength,        // linear, sum of all segments
    Segments,           // linear, count
    FinalHeading,       // linear, bearing format
    Radius,             // circle
    Area,               // polygon/circle
    Circumference,      // circle
    Perimeter,          // polygon
    Vertices,           // polygon, count
    TracedLength,       // path
    Points              // path/linear, count (raw polyline)
}
