/*
 * Converts GeoDistance and Area values into numbers and display strings in a chosen unit. The unit
 * comes from a preference, which may be an explicit override or the app settings value. A setting
 * of None is treated as Dynamic, and Dynamic resolves to feet or square feet for the Imperial
 * system and to meters or square meters for any other. Values start in meters or square meters and
 * pass through UnitConverter. The formatted variants round first and always keep at least one
 * decimal.
 */
using System;
using AsyncAwaitBestPractices;
using DorneBex.Core.Units;
using DorneBex.Gis.Units;
using Galsanex.Model;

namespace Galsanex;

public static class UnitDisplayExtensions
{
    static double RoundToDecimalPlaces(this double value, int decimalPlaces) => Math.Round(value, decimalPlaces);

    /// <summary>
    /// An override, when given, is used as is, with no None-to-Dynamic mapping.
    /// </summary>
    static UnitPreferenceArea GetPreferredArea(IAppSettings appSettings, UnitPreferenceArea? unitPreferenceAreaOverride = null) =>
        unitPreferenceAreaOverride ?? (appSettings.UnitPreference.UnitPreferenceArea == UnitPreferenceArea.None ? UnitPreferenceArea.Dynamic : appSettings.UnitPreference.UnitPreferenceArea);

    static UnitPreferenceDistance GetPreferredDistance(IAppSettings appSettings, UnitPreferenceDistance? unitPreferenceDistanceOverride = null) =>
        unitPreferenceDistanceOverride ?? (appSettings.UnitPreference.UnitPreferenceDistance == UnitPreferenceDistance.None ? UnitPreferenceDistance.Dynamic : appSettings.UnitPreference.UnitPreferenceDistance);

    /// <summary>
    /// Passes the perimeter, the area and both resolved preferences to the overload that takes
    /// explicit preferences.
    /// </summary>
    public static String GetPolygonDisplayValue(this GeoDistance perimeter, IAppSettings appSettings, Area area) =>
        perimeter.GetPolygonDisplayValue(area, GetPreferredArea(appSettings), GetPreferredDistance(appSettings), appSettings.UnitSystem);

    public static String GetAreaDisplayValue(this Area area, IAppSettings appSettings, String prefix = "area: ", UnitPreferenceArea? unitPreferenceAreaOverride = null)
    {
        // Same resolution as GetPreferredArea, written inline.
        var unitPrefenceArea = unitPreferenceAreaOverride ??
                               (appSettings.UnitPreference.UnitPreferenceArea == UnitPreferenceArea.None
                                   ? UnitPreferenceArea.Dynamic
                                   : appSettings.UnitPreference.UnitPreferenceArea);

        return area.GetAreaDisplayValue(unitPrefenceArea, appSettings.UnitSystem, prefix);
    }

    public static String GetDistanceDisplayValue(this GeoDistance geoDistance, IAppSettings appSettings, String prefix = "distance: ", UnitPreferenceDistance? unitPreferenceDistanceOverride = null)
    {
        var unitPreferenceDistance = unitPreferenceDistanceOverride ??
                                     (appSettings.UnitPreference.UnitPreferenceDistance == UnitPreferenceDistance.None
                                         ? UnitPreferenceDistance.Dynamic
                                         : appSettings.UnitPreference.UnitPreferenceDistance);

        return geoDistance.GetDistanceDisplayValue(unitPreferenceDistance, appSettings.UnitSystem, prefix);
    }

    public static double GetDistanceValue(this GeoDistance geoDistance, UnitPreferenceDistance unitPreferenceDistance, UnitSystem unitSystem)
    {
        var finalUnit = GetDistanceUnits(unitPreferenceDistance, unitSystem);

        var value = geoDistance.Meters;
        // Convert from the native geodistance meters to this intended value.
        return UnitConverter.ConvertValue(value, Unit.Meter, finalUnit);
    }

    public static string GetFormattedDistanceValue(this GeoDistance geoDistance,
        UnitPreferenceDistance unitPreferenceDistance, UnitSystem unitSystem)
    {
        double convVal = geoDistance.GetDistanceValue(unitPreferenceDistance, unitSystem);
        // Rounds to 2 places, and "0.0#####" keeps at least one decimal, so 3.14159 shows as
        // "3.14" and 5 as "5.0".
        return $"{convVal.RoundToDecimalPlaces(2):0.0#####}";
    }

    public static Unit GetDistanceUnits(UnitPreferenceDistance unitPrefenceDistance, UnitSystem unitSystem)
    {
        // if the preference area is AutoDetect we should use the unit system in appsettings.
        if (unitPrefenceDistance == UnitPreferenceDistance.Dynamic)
        {
            // Any unit system other than Imperial resolves to meters.
            unitPrefenceDistance = unitSystem == UnitSystem.Imperial ? UnitPreferenceDistance.Feet : UnitPreferenceDistance.Meter;
        }
            
        switch (unitPrefenceDistance)
        {
            // Dynamic has already been remapped above. This case and any value not listed, such as
            // None passed directly, reach the throw below.
            case UnitPreferenceDistance.Dynamic:
                break;
            case UnitPreferenceDistance.Feet:
                return Unit.Feet;
            case UnitPreferenceDistance.Yard:
                return Unit.Yard;
            case UnitPreferenceDistance.Mile:
                return Unit.Mile;
            case UnitPreferenceDistance.Meter:
                return Unit.Meter;
            case UnitPreferenceDistance.Kilometer:
                return Unit.Kilometer;
        }

        throw new InvalidOperationException();
    }

    public static double GetAreaValue(this Area area, UnitPreferenceArea unitPrefenceArea, UnitSystem unitSystem)
    {
        var finalUnit = GetAreaUnit(unitPrefenceArea, unitSystem);

        var meters = area.SquareMeters;
        return UnitConverter.ConvertValue(meters, Unit.SquareMeters, finalUnit);
    }

    public static string GetFormattedAreaValue(this Area area, UnitPreferenceArea unitPrefenceArea,
        UnitSystem unitSystem)
    {
        double convVal = area.GetAreaValue(unitPrefenceArea, unitSystem);
        // Area rounds to 3 places, so 1234.56789 shows as "1234.568".
        return $"{convVal.RoundToDecimalPlaces(3):0.0#####}";
    }

    public static Unit GetAreaUnit(UnitPreferenceArea unitPrefenceArea, UnitSystem unitSystem)
    {
        // if the preference area is AutoDetect we should use the unit system in appsettings.
        if (unitPrefenceArea == UnitPreferenceArea.Dynamic)
        {
            unitPrefenceArea = unitSystem == UnitSystem.Imperial ? UnitPreferenceArea.SquareFeet : UnitPreferenceArea.SquareMeter;
        }

        switch (unitPrefenceArea)
        {
            case UnitPreferenceArea.Dynamic:
                break;
            case UnitPreferenceArea.SquareFeet:
                return Unit.SquareFeet;
            case UnitPreferenceArea.SquareYards:
                return Unit.SquareYards;
            case UnitPreferenceArea.Acres:
                return Unit.Acres;
            case UnitPreferenceArea.SquareMiles:
                return Unit.SquareMiles;
            case UnitPreferenceArea.SquareMeter:
                return Unit.SquareMeters;
            case UnitPreferenceArea.Hectare:
                return Unit.Hectares;
            case UnitPreferenceArea.SquareKilometer:
                return Unit.SquareKilometers;
        }

        // Area uses NotSupportedException where the distance lookup uses
        // InvalidOperationException.
        throw new NotSupportedException();
    }

    /// <summary>
    /// In method-call syntax the instance object.ToString wins, so this runs only when called as
    /// UnitDisplayExtensions.ToString(d).
    /// </summary>
    public static string ToString(this GeoDistance geoDistance)
    {
        // Below 1000 m the value is shown in meters with 2 decimals, and from 1000 m in kilometers
        // with 3, so 1500 m shows as 1.500 km. N formats use the current culture's group
        // separator.
        return geoDistance.Meters < 1000
            ? $"{geoDistance.Meters:N2} {Unit.Meter.ToShortString()}"
            : $"{geoDistance.Kilometers:N3} {Unit.Kilometer.ToShortString()}";
    }
}
