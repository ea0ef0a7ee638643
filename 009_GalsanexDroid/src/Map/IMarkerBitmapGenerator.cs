/*
 * Contract for turning marker options into a bitmap: its dimensions, its anchor, and the bitmap
 * itself, created through a caller-supplied factory taking width, height and config.
 */
using System;
using Android.Graphics;
using Galsanex.Views.Map;

namespace Galsanex.Droid.Map;

internal interface IMarkerBitmapGenerator<in T> where T: MapMarkerOptions
{
    (int, int) GetDimensions(T markerOptions);
    (float, float) GetAnchor(T markerOptions);
    
    Bitmap GenerateBitmap(T markerOptions, Func<int, int, Bitmap.Config, Bitmap> bitmapCreator);
}
