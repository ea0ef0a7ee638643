using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;

#nullable enable
namespace Galsanex.Views.Map;

[SuppressMessage("Design", "CA1040:Avoid empty interfaces")]
public record MapScale
{
#pragma warning disable IDE0004 // Remove Unnecessary Cast
#pragma warning disable IDE0049 // Simplify Names
#pragma warning disable CA2201 // Do not raise reserved exception types
#pragma warning disable CA1040 // Avoid empty interfaces
    /// <summary>
    /// Per-dip values multiply the per-pixel values by density (a dip is density pixels), and every
    /// "per unit" value is the inverse of its "unit per" value. With metersPerPixel 2 and density 2,
    /// MetersPerDip is 4 and DipsPerMeter is 0.25.
    /// </summary>
    public MapScale([UsedImplicitly] double metersPerPixel, [UsedImplicitly] double feetPerPixel,
        double degreesPerPixel, [UsedImplicitly] double density)
    {
        MetersPerPixel = metersPerPixel;
        MetersPerDip = metersPerPixel * density;
        FeetPerPixel = feetPerPixel;
        FeetPerDip = feetPerPixel * density;
        DegreesPerPixel = degreesPerPixel;
        DegreesPerDip = degreesPerPixel * density;
        // These are double divisions, so a zero input gives infinity, not an exception.
        PixelsPerMeter = 1 / MetersPerPixel;
        PixelsPerDegree = 1 / DegreesPerPixel;
        DipsPerMeter = 1 / MetersPerDip;
        DipsPerDegree = 1 / DegreesPerDip;
        PixelsPerFoot = 1 / FeetPerPixel;
        DipsPerFoot = 1 / FeetPerDip;
    }

    public double DegreesPerDip { get; }

    public double DegreesPerPixel { get; }

    public double DipsPerDegree { get; }

    public double DipsPerFoot { get; }

    public double DipsPerMeter { get; }

    public double FeetPerDip { get; }

    public double FeetPerPixel { get; }

    public double MetersPerDip { get; }

    public double MetersPerPixel { get; }

    public double PixelsPerDegree { get; }

    public double PixelsPerFoot { get; }

    public double PixelsPerMeter { get; }
}
