/*
 * Renders placemark markers: a pin shape tinted with the placemark color, an inner shape in the
 * theme outline color, and an optional app icon drawn in a contrast color. When the marker is
 * selected, a halo tinted with the theme's inverse contrast color sits behind the whole stack.
 * Marker size follows the option's Scale, and the icon's font size is derived from that size and
 * shrunk once if the rendered glyph overflows the inner area. GetAnchor and GetDimensions compute
 * the same geometry without drawing, and all drawables are disposed through the
 * CompositeDisposable when GenerateBitmap returns.
 */
using System;
using System.Reactive.Disposables;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Microsoft.Extensions.ObjectPool;
using Galsanex.Model;
using Galsanex.Resources;
using Galsanex.Resources.Drawable;
using Galsanex.Views;
using Galsanex.Views.Converters;
using Galsanex.Views.Map;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using GravityFlags = Android.Views.GravityFlags;

namespace Galsanex.Droid.Map
{
	internal sealed class PlacemarkMarkerBitmapGenerator : MarkerBitmapGenerator<PlacemarkMapMarkerOptions>
	{
		public PlacemarkMarkerBitmapGenerator(Context context) : base(context)
		{
		}

		public override Bitmap GenerateBitmap(
			PlacemarkMapMarkerOptions markerOptions,
			Func<int, int, Bitmap.Config, Bitmap> bitmapCreator)
		{
			var color = markerOptions.Color.FullyOpaque();

			using var disposables = new CompositeDisposable();

			var outerBackgroundDrawable = (VectorDrawable)Context.GetDrawable(AppDrawables.MarkerBackgroundM)!;
			
			disposables.Add(outerBackgroundDrawable);
			
			outerBackgroundDrawable.SetTint(color.ToAndroid());
			outerBackgroundDrawable.SetTintMode(PorterDuff.Mode.SrcIn);

			var innerColor = GetContrastColor(color, ContrastColor.Outline);

			var innerBackgroundDrawable = (VectorDrawable)Context.GetDrawable(AppDrawables.MarkerBackgroundM_Inner)!;
			
			disposables.Add(innerBackgroundDrawable);
			
			innerBackgroundDrawable.SetTint(MarkerBitmapGenerator.GetOutlineColor(markerOptions.Theme).ToAndroid());
			innerBackgroundDrawable.SetTintMode(PorterDuff.Mode.SrcIn);

			// A missing Scale means the default marker size, 1.0.
			var marker = OutlinedMarkerSizer.Value.Scale(markerOptions.Scale ?? 1.0);

			LayerDrawable layerDrawable;

			if (markerOptions.Icon != AppIcon.None)
			{
				var maxInnerIconPixelSize = marker.PixelSize * OutlinedMarkerInnerIconAreaRatio;

				// The icon font size starts as a fixed fraction of the marker's dip size, rounded
				// down.
				var fontImageSource = new AppIconImageSource
				{
					Color = innerColor,
					Icon = markerOptions.Icon,
					Size = Math.Floor(marker.DipSize * OutlinedMarkerInnerIconRatio),
				};

				var (iconDrawable, iconPixelWidth, iconPixelHeight) = GetIconDrawable(fontImageSource);
				
				// If the glyph overflows, the font size is scaled by the area divided by the
				// glyph's larger side. For example, size 24 with a 40 px area and a 50x30 px glyph
				// gives 24 * 40 / 50 = 19.2, which becomes 19. The icon is re-rendered once and
				// not measured again.
				if (iconPixelWidth > maxInnerIconPixelSize || iconPixelHeight > maxInnerIconPixelSize)
				{
					var scale = iconPixelWidth > iconPixelHeight
						? ((FontImageSource)fontImageSource).Size * maxInnerIconPixelSize / iconPixelWidth
						: ((FontImageSource)fontImageSource).Size * maxInnerIconPixelSize / iconPixelHeight;

					((FontImageSource)fontImageSource).Size = Math.Floor(scale);
					
					// The first drawable is disposed here because only the final icon drawable
					// gets registered with the disposables.
					iconDrawable.Dispose();
					(iconDrawable, iconPixelWidth, iconPixelHeight) = GetIconDrawable(fontImageSource);
				}
				
				disposables.Add(iconDrawable);

				layerDrawable =
					new LayerDrawable(new Drawable[] { outerBackgroundDrawable, innerBackgroundDrawable, iconDrawable });
				
				disposables.Add(layerDrawable);

				// Centres the icon vertically within the inner area plus the fixed inset, clamped
				// at 0 for icons taller than the area.
				var topInset = Math.Max(
					0,
					(int)(((maxInnerIconPixelSize - iconPixelHeight) / 2.0) + DipHelper.ToPixels(OutlinedMarkerFixedInset))
				);

				layerDrawable.SetLayerSize(0, marker.PixelSize, marker.PixelSize);
				layerDrawable.SetLayerSize(1, marker.PixelSize, marker.PixelSize);
				layerDrawable.SetLayerSize(2, iconPixelWidth, iconPixelHeight);
				layerDrawable.SetLayerGravity(2, GravityFlags.CenterHorizontal | GravityFlags.Top);
				layerDrawable.SetLayerInsetTop(2, topInset);
			}
			else
			{
				// With no icon, only the two background shapes are stacked.
				layerDrawable =
					new LayerDrawable(new Drawable[] { outerBackgroundDrawable, innerBackgroundDrawable });
				
				disposables.Add(layerDrawable);

				layerDrawable.SetLayerSize(0, marker.PixelSize, marker.PixelSize);
				layerDrawable.SetLayerSize(1, marker.PixelSize, marker.PixelSize);
			}

			// Wraps the existing stack in a new LayerDrawable, with the halo at index 0 sized to
			// the selected size and the marker stack at index 1, centred on top of it.
			if (markerOptions.State == MapMarkerState.Selected)
			{
				var selectionDrawable = Context.GetDrawable(AppDrawables.MarkerSelection)!;
				
				disposables.Add(selectionDrawable);
				
				selectionDrawable.SetTint(GetInverseContrastColor(markerOptions.Theme).ToAndroid());
				selectionDrawable.SetTintMode(PorterDuff.Mode.SrcIn);

				layerDrawable = new LayerDrawable(new[] { selectionDrawable, layerDrawable });
				disposables.Add(layerDrawable);
				
				layerDrawable.SetLayerGravity(1, GravityFlags.Center);
				
				layerDrawable.SetLayerSize(0, marker.SelectedPixelSize, marker.SelectedPixelSize);
			}
			
			// Selected markers need the larger canvas so the halo is not clipped.
			var bitmapPixelDimensions = markerOptions.State == MapMarkerState.Selected
				? marker.SelectedPixelDimensions
				: marker.PixelDimensions;
			
			return layerDrawable.GetBitmap(bitmapPixelDimensions, bitmapCreator);
		}

		public override (float U, float V) GetAnchor(PlacemarkMapMarkerOptions markerOptions)
		{
			// Uses the unscaled sizer values. The anchor is the bottom of the marker body, which
			// sits centred inside the taller selected canvas. For example, a selected size of 60
			// dip and a body of 40 dip give (10 + 40) / 60 ≈ 0.83; when not selected the value is
			// exactly 1.
			var actualDipHeight = markerOptions.State == MapMarkerState.Selected
				? OutlinedMarkerSizer.Value.SelectedDipSize
				: OutlinedMarkerSizer.Value.DipSize;

			var bodyPaddingBottom = (actualDipHeight - OutlinedMarkerSizer.Value.DipSize) / 2.0;
			
			var value = (float)((bodyPaddingBottom + OutlinedMarkerSizer.Value.DipSize) / actualDipHeight);
			
			return (0.5f, value);
		}
		
		public override (int Width, int Height) GetDimensions(PlacemarkMapMarkerOptions markerOptions)
		{
			// Applies the same scale and selection rule as GenerateBitmap, so the reported size
			// matches the bitmap that method produces.
			var marker = OutlinedMarkerSizer.Value.Scale(markerOptions.Scale ?? 1.0);

			return markerOptions.State == MapMarkerState.Selected ? marker.SelectedPixelDimensions : marker.PixelDimensions;
		}
	}
}
