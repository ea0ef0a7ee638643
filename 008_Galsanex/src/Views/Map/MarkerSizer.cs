/*
 * Holds a normal and a selected marker size in dips and, converted through DipHelper, in whole
 * pixels, each also as a square width-height pair; Scale derives a new sizer from the dip sizes.
 */
#nullable enable
using System;

namespace Galsanex.Views.Map;

public sealed class MarkerSizer
{
    public MarkerSizer(int markerSize, int selectedMarkerSize)
    {
        DipSize = markerSize;
        DipDimensions = (markerSize, markerSize);

        SelectedDipSize = selectedMarkerSize;
        SelectedDipDimensions = (selectedMarkerSize, selectedMarkerSize);

        // Pixel sizes round up, so a converted size of 20.5 becomes 21 and a marker is never drawn
        // smaller than its converted size.
        var p = (int) Math.Ceiling(DipHelper.ToPixels(markerSize));
        PixelSize = p;
        PixelDimensions = (p, p);

        var sp = (int) Math.Ceiling(DipHelper.ToPixels(selectedMarkerSize));
        SelectedPixelSize = sp;
        SelectedPixelDimensions = (sp, sp);
    }

    public (int Width, int Height) DipDimensions { get; }

    public int DipSize { get; }

    public (int Width, int Height) PixelDimensions { get; }

    public int PixelSize { get; }

    public (int Width, int Height) SelectedDipDimensions { get; }

    public int SelectedDipSize { get; }

    public (int Width, int Height) SelectedPixelDimensions { get; }

    public int SelectedPixelSize { get; }

    public MarkerSizer Scale(double scale)
    {
        // A scale of exactly 1 returns this same instance; otherwise the dip sizes are multiplied
        // and rounded up, so 10 at scale 1.25 gives 12.5, then 13.
        if (Math.Abs(scale - 1) < double.Epsilon)
            return this;

        return new MarkerSizer((int) Math.Ceiling(DipSize * scale),
            (int) Math.Ceiling(SelectedDipSize * scale));
    }
}
