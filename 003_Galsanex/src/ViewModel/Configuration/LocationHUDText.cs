namespace Galsanex.ViewModel.Configuration;

/// <summary>
/// Enum to control what data appears in the upper left hand corner of the Heads Up Display on new Locations screen
/// </summary>
public enum LocationHUDText
{
    /// <summary>
    /// Accuracy and elevation values are shown as read from the current fix.
    /// </summary>
    HorizontalAccuracy,
    Elevation,
    HorizontalAccuracyAndElevation,
    ElevationAndVerticalAccuracy,
    Coordinates
}
