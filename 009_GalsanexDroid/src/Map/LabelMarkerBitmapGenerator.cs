/*
 * Renders map label markers as bitmaps. The option's text is drawn with a TextDrawable in the map
 * label font, filled with the option's color made fully opaque and outlined in the theme's outline
 * color. The bitmap is allocated through the caller's bitmapCreator. The anchor is the image
 * center, and GetDimensions measures the same text at the same font size without drawing it.
 */
using System;

using Android.Content;
using Android.Graphics;

using Galsanex.Views.Map;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Color = Android.Graphics.Color;

namespace Galsanex.Droid.Map
{
    sealed class LabelMarkerBitmapGenerator : MarkerBitmapGenerator<LabelMapMarkerOptions>
    {
        const int FontSize = 13;
        const int OutlineThickness = 2;

        public LabelMarkerBitmapGenerator(Context context)
            : base(context)
        {
        }

        public override Bitmap GenerateBitmap(LabelMapMarkerOptions markerOptions, Func<int, int, Bitmap.Config, Bitmap> bitmapCreator)
        {
            // Any transparency in the option's color is dropped for the text fill.
            Color mainColor = markerOptions.Color.FullyOpaque().ToAndroid();

            using (var textDrawable = new TextDrawable(markerOptions.Text, ResourceKeys.MapLabelFontFamily))
            {
                textDrawable.SetTextSize(FontSize);
                textDrawable.SetTextColor(mainColor);
                textDrawable.SetStrokeColor(MarkerBitmapGenerator.GetOutlineColor(markerOptions.Theme).ToAndroid());
                textDrawable.SetStrokeWidth(OutlineThickness);
                (int width, int height, int _) = textDrawable.GetDimensions();

                Bitmap markerIcon = textDrawable.GetBitmap((width, height), bitmapCreator);

                return markerIcon;
            }
        }

        public override (float horizontalAnchor, float verticalAnchor) GetAnchor(LabelMapMarkerOptions markerOptions)
        {
            return (0.5f, 0.5f);
        }

        /// <summary>
        /// Null or empty text is reported as 0 by 0 without creating a drawable.
        /// </summary>
        public override (int Width, int Height) GetDimensions(LabelMapMarkerOptions markerOptions)
        {
            if (String.IsNullOrEmpty(markerOptions.Text)) return (0, 0);

            using (var textDrawable = new TextDrawable(markerOptions.Text, ResourceKeys.MapLabelFontFamily))
            {
                textDrawable.SetTextSize(FontSize);
                (int width, int height, int _) = textDrawable.GetDimensions();

                return (width, height);
            }
        }
    }
}
