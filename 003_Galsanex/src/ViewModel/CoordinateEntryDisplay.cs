/*
 * Immutable record holding the labels, flags and optional values for a coordinate entry form; its
 * defaults label the two ordinates with the latitude and longitude resources and mark the entry as
 * geographic.
 */
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public sealed record CoordinateEntryDisplay
{
    public string Ordinate1Name { get; init; } = StringResources.Latitude;

    public string Ordinate2Name { get; init; } = StringResources.Longitude;

    public bool ShowZoneEntry { get; init; }

    public bool IsGeographic { get; init; } = true;

    public string? Ordinate1Text { get; init; }

    public string? Ordinate2Text { get; init; }

    public int? Zone { get; init; }

    public string? ZoneString { get; init; }

    public Hemisphere? Hemisphere { get; init; }

    public string? ElevationLabel { get; init; }

    public double? ElevationOverride { get; init; }
}
