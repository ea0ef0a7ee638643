/*
 * Maps each LocationHUDText value to its localized label for the pick list. A value without a
 * label shows its enum name instead.
 */
using Galsanex.Properties;

namespace Galsanex.ViewModel.Configuration;

public static class LocationHUDTextExtensions
{
    public static string ToDisplayName(this LocationHUDText text)
    {
        // The GPS settings page uses this to build its option texts.
        return text switch
        {
            LocationHUDText.HorizontalAccuracy => StringResources.GpsConfig_HorizontalAccuracyLabel,
            LocationHUDText.Elevation => StringResources.GpsConfig_ElevationLabel,
            LocationHUDText.HorizontalAccuracyAndElevation => StringResources.GpsConfig_AccuracyElevationLabel,
            LocationHUDText.ElevationAndVerticalAccuracy => StringResources.GpsConfig_ElevationVerticalAccuracyLabel,
            LocationHUDText.Coordinates => StringResources.GpsConfig_CurrentCoordinateLabel,
            _ => text.ToString(),
        };
    }
}
