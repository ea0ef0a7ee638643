/*
 * Base class for the Android marker bitmap generators of one marker options type. Subclasses
 * produce the bitmap, anchor and dimensions, and they reuse the shared size constants, the lazily
 * built sizers and the helpers for contrast colors and icon drawables. An icon glyph becomes
 * either a tinted vector drawable or a text drawable with an optional stroke.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidX.Core.Graphics.Drawable;
using GARRINIX.Geometry;
using Galsanex.ViewModel.Map;
using Galsanex.Views.Converters;
using Galsanex.Views.Map;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

namespace Galsanex.Droid.Map
{
    internal abstract class MarkerBitmapGenerator<T> : IMarkerBitmapGenerator<T> where T : MapMarkerOptions
    {
        protected MarkerBitmapGenerator(Context context)
        {
            Context = context;
        }

        protected Context Context { get; }

        protected const double ClusterTextPadding = 10;
        protected const double ClusterTextSize = 16;

        protected const double OutlinedMarkerFixedInset = 1.5;
        protected const double OutlinedMarkerInnerIconAreaRatio = 0.68;
        protected const double OutlinedMarkerInnerIconRatio = 0.62;

        /// <summary>
        /// The outlined sizer is built with 32 by 32 and the simple one with 22 by 22. Each sizer
        /// is created only on first access, once per generator instance.
        /// </summary>
        protected readonly Lazy<MarkerSizer> OutlinedMarkerSizer =
            new Lazy<MarkerSizer>(() => new MarkerSizer(32, 32));

        protected readonly Lazy<MarkerSizer> SimpleMarkerSizer =
            new Lazy<MarkerSizer>(() => new MarkerSizer(22, 22));

        public abstract Bitmap GenerateBitmap(T markerOptions, Func<int, int, Bitmap.Config, Bitmap> bitmapCreator);

        public abstract (float Item1, float Item2) GetAnchor(T markerOptions);
        public abstract (int Item1, int Item2) GetDimensions(T markerOptions);

        protected static Xamarin.Forms.Color GetContrastColor(Xamarin.Forms.Color color, ContrastColor contrastColor = ContrastColor.Weak)
        {
            return AppThemeHelper.GetContrastColor(color, contrastColor);
        }

        /// <summary>
        /// A vector icon takes its size from the drawable's intrinsic dimensions and ignores the
        /// stroke arguments. Any other glyph is drawn as text, and the stroke width and color are
        /// applied only when they are given.
        /// </summary>
        protected static (Drawable IconDrawable, int Width, int Height) GetIconDrawable(
            Xamarin.Forms.FontImageSource fontImageSource, double? strokeWidth = null, Color? strokeColor = null)
        {
            if (VectorIcons.IsVectorIcon(fontImageSource.Glyph))
            {
                var vectorDrawable = VectorIconHelper.GetVectorDrawable(fontImageSource.Glyph);
                vectorDrawable.SetTint(fontImageSource.Color.ToAndroid());
                // SrcIn paints the tint only where the vector already has pixels, so the glyph
                // keeps its shape but takes the font image source color.
                vectorDrawable.SetTintMode(PorterDuff.Mode.SrcIn);
                return (vectorDrawable, vectorDrawable.IntrinsicWidth, vectorDrawable.IntrinsicHeight);
            }

            var drawable = new TextDrawable(fontImageSource);
            if (strokeWidth != null)
            {
                drawable.SetStrokeWidth(strokeWidth.Value);
            }

            if (strokeColor != null)
            {
                drawable.SetStrokeColor(strokeColor.Value);
            }

            var (width, height, _) = drawable.GetDimensions();
            return (drawable, width, height);
        }

        protected static Xamarin.Forms.Color GetInverseContrastColor(AppTheme theme)
        {
            return theme == AppTheme.Dark
                ? ResourceKeys.DarkIconOnSurfaceColor
                : ResourceKeys.LightIconOnSurfaceColor;
        }
    }
}
