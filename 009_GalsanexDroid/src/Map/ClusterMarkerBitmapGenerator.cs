/*
 * Renders cluster markers as a stack of three layers: the pin shape tinted with the cluster color,
 * an inner shape tinted with the theme's outline color, and the item count drawn as text in a
 * contrast color. The stack is rasterised through the caller's bitmap factory. The marker only
 * grows, never shrinks, when the count text plus padding would not fit the inner icon area.
 * GetDimensions estimates the size from the count text alone, without building the background
 * drawables.
 */
using System;
using System.Reactive.Disposables;
using System.Globalization;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Galsanex.Resources;
using Galsanex.Resources.Drawable;
using Galsanex.Views.Converters;
using Galsanex.Views.Map;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using GravityFlags = Android.Views.GravityFlags;

namespace Galsanex.Droid.Map
{
	internal sealed class ClusterMarkerBitmapGenerator : MarkerBitmapGenerator<ClusterMapMarkerOptions>
	{
		public ClusterMarkerBitmapGenerator(Context context) : base(context)
		{
		}

		public override Bitmap GenerateBitmap(
			ClusterMapMarkerOptions markerOptions,
			Func<int, int, Bitmap.Config, Bitmap> bitmapCreator)
		{
			var color = markerOptions.Color.FullyOpaque();

			// Every drawable created below is registered here, so all of them are disposed when
			// the method returns, after the bitmap has been drawn.
			using var disposables = new CompositeDisposable();
			
			var outerBackgroundDrawable = (VectorDrawable)Context.GetDrawable(AppDrawables.MarkerBackgroundM)!;
			
			disposables.Add(outerBackgroundDrawable);
			
			outerBackgroundDrawable.SetTint(color.ToAndroid());
			outerBackgroundDrawable.SetTintMode(PorterDuff.Mode.SrcIn);

			// The contrast color is used for the count text; the inner shape itself is tinted with
			// the theme outline color instead.
			var innerColor = GetContrastColor(color, ContrastColor.Outline);

			var innerBackgroundDrawable = (VectorDrawable)Context.GetDrawable(AppDrawables.MarkerBackgroundM_Inner)!;
			
			disposables.Add(innerBackgroundDrawable);
			
			innerBackgroundDrawable.SetTint(MarkerBitmapGenerator.GetOutlineColor(markerOptions.Theme).ToAndroid());
			innerBackgroundDrawable.SetTintMode(PorterDuff.Mode.SrcIn);

			var drawable = new TextDrawable(
				markerOptions.ItemCount.ToString(CultureInfo.CurrentCulture),
				ResourceKeys.MapLabelFontFamily
			);
			
			disposables.Add(drawable);

			drawable.SetTextColor(innerColor.ToAndroid());
			drawable.SetTextSize(16);
			drawable.SetStrokeColor(GetContrastColor(innerColor, ContrastColor.Outline).ToAndroid());

			var textDimens = drawable.GetDimensions();
			
			var maxTextPixels = Math.Max(textDimens.Width, textDimens.Height);

			// Adds 10 dip of padding around the larger text side before comparing it with the
			// available area.
			maxTextPixels += (int)Math.Ceiling(DipHelper.ToPixels(10.0));
			
			// The ratio is clamped to at least 1. For example, an inner area of 60 px and 90 px of
			// text plus padding give a ratio of 1.5, enlarging the marker by half.
			var ratio = Math.Max(1.0, (double)maxTextPixels / (OutlinedMarkerSizer.Value.PixelSize * OutlinedMarkerInnerIconAreaRatio));
			
			var marker = OutlinedMarkerSizer.Value.Scale(ratio);

			var layerDrawable =
				new LayerDrawable(new Drawable[] { outerBackgroundDrawable, innerBackgroundDrawable, drawable });
			
			disposables.Add(layerDrawable);
			
			var maxInnerIconPixelSize = marker.PixelSize * OutlinedMarkerInnerIconAreaRatio;

			// Centres the text vertically within the inner icon area and then adds the fixed
			// inset. An area of 60 px and text 40 px high give 10 px plus the inset. The result is
			// clamped at 0 so taller text is not pushed upward.
			var topInset = Math.Max(
				0,
				(int)((maxInnerIconPixelSize - textDimens.Height) / 2.0 + DipHelper.ToPixels(OutlinedMarkerFixedInset))
			);

			// Layer indices follow the array order: 0 is the outer shape, 1 the inner shape, 2 the
			// text.
			layerDrawable.SetLayerSize(0, marker.PixelSize, marker.PixelSize);
			layerDrawable.SetLayerSize(1, marker.PixelSize, marker.PixelSize);
			layerDrawable.SetLayerSize(2, textDimens.Width, textDimens.Height);
			layerDrawable.SetLayerGravity(2, GravityFlags.CenterHorizontal | GravityFlags.Top);
			layerDrawable.SetLayerInsetTop(2, topInset);
			
			return layerDrawable.GetBitmap(marker.PixelDimensions, bitmapCreator);
		}

		/// <summary>
		/// Bottom centre, so the tip of the pin sits on the cluster's position.
		/// </summary>
		public override (float U, float V) GetAnchor(ClusterMapMarkerOptions markerOptions)
		{
			return (0.5f, 1f);
		}
		
		public override (int Width, int Height) GetDimensions(ClusterMapMarkerOptions markerOptions)
		{
			// Measures only the count text at default settings; the text size and padding applied
			// in GenerateBitmap are not set here.
			using var drawable = new TextDrawable(
				markerOptions.ItemCount.ToString(CultureInfo.CurrentCulture),
				ResourceKeys.MapLabelFontFamily
			);
			
			var textDimens = drawable.GetDimensions();
			
			var maxTextPixels = Math.Max(textDimens.Width, textDimens.Height);

			var ratio = Math.Max(1.0, (double)maxTextPixels / (OutlinedMarkerSizer.Value.PixelSize * OutlinedMarkerInnerIconAreaRatio));
			
			var marker = OutlinedMarkerSizer.Value.Scale(ratio);
			
			return marker.PixelDimensions;
		}
	}
}
