/*
 * Renders a text label as a marker bitmap. The text is drawn in the option color at font size 10,
 * with a 2-pixel outline in the theme's outline color. The bitmap is sized exactly to the measured
 * text and anchored at its centre, so the label sits centred on its map position.
 */
using System;
using Android.Content;
using Android.Graphics;
using Galsanex.Resources;
using Galsanex.Views.Map;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid.Map
{
	internal sealed class GraticuleLabelMarkerBitmapGenerator : MarkerBitmapGenerator<GraticuleLabelMapMarkerOptions>
	{
		private const int FontSize = 10;
		
		private const int OutlineWidth = 2;
		
		public GraticuleLabelMarkerBitmapGenerator(Context context) : base(context)
		{
		}
		
		public override Bitmap GenerateBitmap(GraticuleLabelMapMarkerOptions markerOptions, Func<int, int, Bitmap.Config, Bitmap> bitmapCreator)
		{
			var color = markerOptions.Color.FullyOpaque();

			using var drawable = new TextDrawable(markerOptions.Text, ResourceKeys.MapLabelFontFamily);

			drawable.SetTextColor(color.ToAndroid());
			drawable.SetStrokeColor(MarkerBitmapGenerator.GetOutlineColor(markerOptions.Theme).ToAndroid());
			drawable.SetStrokeWidth(OutlineWidth);
			drawable.SetTextSize(FontSize);
			
			var textDimens = drawable.GetDimensions();
			
			// The bitmap takes its size from the drawable's own measurement, so no extra padding
			// is added around the outline.
			return drawable.GetBitmap((textDimens.Width, textDimens.Height), bitmapCreator);
		}

		public override (float U, float V) GetAnchor(GraticuleLabelMapMarkerOptions markerOptions)
		{
			return (0.5f, 0.5f);
		}

		public override (int Width, int Height) GetDimensions(GraticuleLabelMapMarkerOptions markerOptions)
		{
			// Null or empty text reports a zero size without creating a drawable; GenerateBitmap
			// has no such early return.
			if (string.IsNullOrEmpty(markerOptions.Text))
			{
				return (0, 0);
			}

			// Only the font size is applied before measuring here.
			using var drawable = new TextDrawable(markerOptions.Text, ResourceKeys.MapLabelFontFamily);

			drawable.SetTextSize(FontSize);
			
			var textDimens = drawable.GetDimensions();
			
			return (textDimens.Width, textDimens.Height);
		}
	}
}
