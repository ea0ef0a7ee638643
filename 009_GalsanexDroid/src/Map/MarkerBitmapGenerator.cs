/*
 * Sends marker work to the matching concrete generator, chosen by the runtime type of the marker
 * options. Placemark, icon, label, cluster and graticule-label options each go to one lazily
 * created generator bound to the application context, and any other value throws
 * ArgumentException. The interface members forward to static methods, so callers can also use this
 * dispatch without an instance. A shared 1 by 1 ARGB_8888 bitmap is exposed for callers that need
 * an empty image.
 */
using System;
using Android.Content;
using Android.Graphics;
using Galsanex.Views.Map;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Galsanex.Droid.Map
{
    internal sealed class MarkerBitmapGenerator : IMarkerBitmapGenerator<MapMarkerOptions>
    {
        /// <summary>
        /// Each generator is created on first use and then shared by all instances through the
        /// static field. The default Lazy&lt;T&gt; mode lets only one thread run that first
        /// creation.
        /// </summary>
        private static readonly Lazy<PlacemarkMarkerBitmapGenerator> AppIconMarkerBitmapGenerator =
            new Lazy<PlacemarkMarkerBitmapGenerator>(() => new PlacemarkMarkerBitmapGenerator(Platform.AppContext));

        private static readonly Lazy<ClusterMarkerBitmapGenerator> ClusterMarkerBitmapGenerator =
            new Lazy<ClusterMarkerBitmapGenerator>(() => new ClusterMarkerBitmapGenerator(Platform.AppContext));

        public static readonly Lazy<LabelMarkerBitmapGenerator> LabelMarkerBitmapGenerator =
            new Lazy<LabelMarkerBitmapGenerator>(() => new LabelMarkerBitmapGenerator(Platform.AppContext));

        public static readonly Lazy<GraticuleLabelMarkerBitmapGenerator> GraticuleLabelMarkerBitmapGenerator =
            new Lazy<GraticuleLabelMarkerBitmapGenerator>(() => new GraticuleLabelMarkerBitmapGenerator(Platform.AppContext));

        private static readonly Lazy<IconMarkerBitmapGenerator> IconMarkerBitmapGenerator =
            new Lazy<IconMarkerBitmapGenerator>(() => new IconMarkerBitmapGenerator(Platform.AppContext));

        /// <summary>
        /// Every read of EmptyBitmap returns this same Bitmap instance.
        /// </summary>
        public static readonly Lazy<Bitmap> LazyEmptyBitmap =
            new Lazy<Bitmap>(() => Bitmap.CreateBitmap(1, 1, Bitmap.Config.Argb8888));

        public static Bitmap EmptyBitmap => LazyEmptyBitmap.Value;

        Bitmap IMarkerBitmapGenerator<MapMarkerOptions>.GenerateBitmap(MapMarkerOptions markerOptions,
            Func<int, int, Bitmap.Config, Bitmap> bitmapCreator)
        {
            return GenerateBitmap(markerOptions, bitmapCreator);
        }

        (float Item1, float Item2) IMarkerBitmapGenerator<MapMarkerOptions>.GetAnchor(MapMarkerOptions markerOptions)
        {
            return GetAnchor(markerOptions);
        }

        (int Item1, int Item2) IMarkerBitmapGenerator<MapMarkerOptions>.GetDimensions(MapMarkerOptions markerOptions)
        {
            return GetDimensions(markerOptions);
        }

        /// <summary>
        /// The arms are tested from top to bottom, so if one options class derives from another,
        /// the earlier arm wins. A null options value matches no type pattern and reaches the
        /// throwing discard arm.
        /// </summary>
        internal static Bitmap GenerateBitmap(MapMarkerOptions markerOptions, Func<int, int, Bitmap.Config, Bitmap> bitmapCreator)
        {
            return markerOptions switch
            {
                PlacemarkMapMarkerOptions placemarkOptions => AppIconMarkerBitmapGenerator.Value.GenerateBitmap(placemarkOptions, bitmapCreator),
                IconMapMarkerOptions iconOptions => IconMarkerBitmapGenerator.Value.GenerateBitmap(iconOptions, bitmapCreator),
                LabelMapMarkerOptions labelOptions => LabelMarkerBitmapGenerator.Value.GenerateBitmap(labelOptions, bitmapCreator),
                ClusterMapMarkerOptions clusterOptions => ClusterMarkerBitmapGenerator.Value.GenerateBitmap(clusterOptions, bitmapCreator),
                GraticuleLabelMapMarkerOptions graticuleOptions => GraticuleLabelMarkerBitmapGenerator.Value
                    .GenerateBitmap(graticuleOptions, bitmapCreator),
                _ => throw new ArgumentException("The specified marker options are not recognized")
            };
        }

        /// <summary>
        /// This switch uses the same type order as GenerateBitmap, so an options object is anchored
        /// by the generator that drew it. A new options type needs an arm in all three switches.
        /// </summary>
        internal static (float Item1, float Item2) GetAnchor(MapMarkerOptions options)
        {
            return options switch
            {
                PlacemarkMapMarkerOptions placemarkOptions => AppIconMarkerBitmapGenerator.Value.GetAnchor(placemarkOptions),
                IconMapMarkerOptions iconOptions => IconMarkerBitmapGenerator.Value.GetAnchor(iconOptions),
                LabelMapMarkerOptions labelOptions => LabelMarkerBitmapGenerator.Value.GetAnchor(labelOptions),
                ClusterMapMarkerOptions clusterOptions => ClusterMarkerBitmapGenerator.Value.GetAnchor(clusterOptions),
                GraticuleLabelMapMarkerOptions graticuleOptions =>
                    GraticuleLabelMarkerBitmapGenerator.Value.GetAnchor(graticuleOptions),
                _ => throw new ArgumentException("The specified marker options are not recognized")
            };
        }

        /// <summary>
        /// As in GetAnchor, unknown or null options throw instead of returning a default size.
        /// </summary>
        internal static (int Item1, int Item2) GetDimensions(MapMarkerOptions options)
        {
            return options switch
            {
                PlacemarkMapMarkerOptions placemarkOptions => AppIconMarkerBitmapGenerator.Value.GetDimensions(placemarkOptions),
                IconMapMarkerOptions iconOptions => IconMarkerBitmapGenerator.Value.GetDimensions(iconOptions),
                LabelMapMarkerOptions labelOptions => LabelMarkerBitmapGenerator.Value.GetDimensions(labelOptions),
                ClusterMapMarkerOptions clusterOptions => ClusterMarkerBitmapGenerator.Value.GetDimensions(clusterOptions),
                GraticuleLabelMapMarkerOptions graticuleOptions => GraticuleLabelMarkerBitmapGenerator.Value.GetDimensions(graticuleOptions),
                _ => throw new ArgumentException("The specified marker options are not recognized")
            };
        }

        /// <summary>
        /// Picks the text color of the opposite theme. Dark gets the light theme's text color, and
        /// Light or any other value gets the dark theme's.
        /// </summary>
        internal static Xamarin.Forms.Color GetOutlineColor(AppTheme theme)
        {
            return theme == AppTheme.Dark
                ? AppThemeHelper.GetThemeTextColor(AppTheme.Light)
                : AppThemeHelper.GetThemeTextColor(AppTheme.Dark);
        }
    }
}
