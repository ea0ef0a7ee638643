namespace Galsanex.ViewModel;

/// <summary>
/// Enum defining the method for capturing a geometry feature
/// </summary>
public enum CaptureMethod
{
    /// <summary>
    /// Manually capture feature placement
    /// </summary>
    Manual,

    /// <summary>
    /// Capture geometry in regular intervals of time
    /// </summary>
    Time,

    /// <summary>
    /// Capture geometry in regular intervals of distance
    /// </summary>
    Distance,

    /// <summary>
    /// Capture geometry in regular intervals of both time and distance, capturing on whichever comes first
    /// </summary>
    DistanceAndTime
}
