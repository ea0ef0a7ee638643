/*
 * Builds the bitmap for an icon map marker: the options' icon is drawn in the options' color, made
 * fully opaque, with an outline whose color depends on the theme, and it is centred in a layer
 * drawable. When the marker is selected, that layer is placed over a circle tinted by the theme
 * and the output grows to the selected size. Every drawable made here is disposed when the method
 * ends. The anchor is always the centre, and GetDimensions works out the pixel size on its own
 * from the same sizer values.
 */
using System;
using System.Reactive.Disposables;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Graphics.Drawables;
using Galsanex.Helpers;
using Galsanex.Views;
using Galsanex.Views.Map;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid.Map
{
    internal sealed class IconMarkerBitmapGenerator : MarkerBitmapGenerator<IconMapMarkerOptions>
    {
        public IconMarkerBitmapGenerator(Context context) : base(context)
        {
        }

        public override Bitmap GenerateBitmap(IconMapMarkerOptions markerOptions,
            Func<int, int, Bitmap.Config, Bitmap> bitmapCreator)
        {
            var icon = markerOptions.Icon;

            var outlineSize = 2;
            var baseColor = markerOptions.Color
                .FullyOpaque();
            // A missing scale counts as 1.0, so the unselected marker uses the sizer at its base
            // size.
            var sizer = SimpleMarkerSizer.Value.Scale(markerOptions.Scale ?? 1.0);

            // Each drawable added here is disposed when the method returns, which happens after
            // GetBitmap has run.
            using var _ = new CompositeDisposable();

            baseColor = baseColor.FullyOpaque();
            var outlineColor = MarkerBitmapGenerator.GetOutlineColor(markerOptions.Theme);

            var imageSource = new AppIconImageSource
            {
                Color = baseColor,
                Icon = icon,
                Size = sizer.DipSize
            };

            var (iconDrawable, iconWidth, iconHeight) =
                GetIconDrawable(imageSource, outlineSize, outlineColor.ToAndroid());
            _.Add(iconDrawable);

            // The icon layer gets the icon's own width and height and is centred, so the icon
            // keeps its size inside the canvas.
            var drawable = new LayerDrawable(new[] { iconDrawable });
            _.Add(drawable);
            drawable.SetLayerSize(0, iconWidth, iconHeight);
            drawable.SetLayerGravity(0, Android.Views.GravityFlags.Center);

            if (markerOptions.State == MapMarkerState.Selected)
            {
                var selectedDrawable = Context.GetDrawable(Resource.Drawable.ic_selected_circle);
                _.Add(selectedDrawable);
                selectedDrawable.SetTint(GetInverseContrastColor(markerOptions.Theme).ToAndroid());
                selectedDrawable.SetTintMode(PorterDuff.Mode.SrcIn);

                drawable = new LayerDrawable(new[] { selectedDrawable, drawable });
                _.Add(drawable);
                drawable.SetLayerGravity(1, Android.Views.GravityFlags.Center);
                // The scale is multiplied by the ratio of selected size to normal size. If those
                // were 48 and 32 dip with a scale of 1.0, the sizer would be scaled by 1.5.
                sizer = SimpleMarkerSizer.Value.Scale((markerOptions.Scale ?? 1.0)
                    * ((double)SimpleMarkerSizer.Value.SelectedDipSize / SimpleMarkerSizer.Value.DipSize));
                // Layer 0 is now the circle, which fills the whole enlarged square, while layer 1,
                // the icon, keeps its earlier size and is centred on it.
                drawable.SetLayerSize(0, sizer.PixelSize, sizer.PixelSize);
            }
            return drawable.GetBitmap(sizer.PixelDimensions, bitmapCreator);
        }

        public override (float, float) GetAnchor(IconMapMarkerOptions markerOptions) => (0.5f, 0.5f);

        public override (int Width, int Height) GetDimensions(IconMapMarkerOptions markerOptions)
        {
            var dipSize = markerOptions.State == MapMarkerState.Selected
                ? SimpleMarkerSizer.Value.SelectedDipSize
                : SimpleMarkerSizer.Value.DipSize;
            // The value is truncated to int twice. For example, 32 dip at scale 1.3 gives 41.6,
            // cut to 41, and at density 2.625 gives 107.625, cut to 107.
            var dim = (int)(dipSize * (markerOptions.Scale ?? 1.0));
            dim = (int)(dim * DeviceDisplay.MainDisplayInfo.Density);

            return (dim, dim);
        }
    }
}
