/*
 * Converts between physical pixels and device-independent units using the main display density,
 * read once on first use and then cached.
 */
using System;
using Xamarin.Essentials;

namespace Galsanex
{
    public static class DipHelper
    {
        private static readonly Lazy<double> LazyDensity
            = new Lazy<double>(() => DeviceDisplay.MainDisplayInfo.Density, true);

        public static double Density => LazyDensity.Value;

        public static double ToDip(double pixels)
        {
            // With density 2.0, 300 pixels become 150.
            return pixels / Density;
        }

        public static double ToPixels(this double dip)
        {
            return dip * Density;
        }
    }
}
