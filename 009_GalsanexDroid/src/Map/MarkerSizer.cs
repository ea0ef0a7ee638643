/*
 * Holds square marker sizes for normal and selected markers in both device-independent units and
 * pixels, all fixed at construction; Scale derives a new sizer from the stored unit sizes.
 */
using System;

namespace Galsanex.Droid.Map
{
    internal sealed class MarkerSizer
    {
        public MarkerSizer(int markerSize, int selectedMarkerSize)
        {
            DipSize = markerSize;
            DipDimensions = (markerSize, markerSize);

            SelectedDipSize = selectedMarkerSize;
            SelectedDipDimensions = (selectedMarkerSize, selectedMarkerSize);

            // Rounding up keeps any fractional pixel result, such as 36.2, from shrinking the
            // marker; it becomes 37.
            var pixelSize = (int)Math.Ceiling(DipHelper.ToPixels(markerSize));
            PixelSize = pixelSize;
            PixelDimensions = (pixelSize, pixelSize);

            var selectedPixelSize = (int)Math.Ceiling(DipHelper.ToPixels(selectedMarkerSize));
            SelectedPixelSize = selectedPixelSize;
            SelectedPixelDimensions = (selectedPixelSize, selectedPixelSize);
        }

        public (int width, int height) DipDimensions { get; }
        public int DipSize { get; }

        public (int width, int height) PixelDimensions { get; }
        public int PixelSize { get; }

        public (int width, int height) SelectedDipDimensions { get; }
        public int SelectedDipSize { get; }

        public (int width, int height) SelectedPixelDimensions { get; }
        public int SelectedPixelSize { get; }

        public MarkerSizer Scale(double scale)
        {
            // double.Epsilon is the smallest positive double, so only an exact 1.0 reuses this
            // instance.
            if (Math.Abs(scale - 1.0) < double.Epsilon)
            {
                return this;
            }

            // Example: 25 scaled by 1.5 gives 37.5, rounded up to 38; pixel sizes are then
            // recomputed from 38.
            var dipSize = (int)Math.Ceiling(DipSize * scale);
            var selectedDipSize = (int)Math.Ceiling(SelectedDipSize * scale);

            return new MarkerSizer(dipSize, selectedDipSize);
        }
    }
}
