/*
 * Wraps a Google Maps tile overlay together with the tile provider that feeds it and a flag saying
 * whether the layer's background is dark. Each AddToMap overload builds overlay options from a
 * provider and a z-index, adds the overlay to the map and returns the wrapper. One overload builds
 * a URL-template provider with 256-pixel tiles from a MapTileLayerSource; the other accepts any
 * ITileProvider. Disposing the wrapper removes the overlay from the map.
 */
using System;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Java.Net;
using Galsanex.ViewModel.Map;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid.Map
{
    public sealed class BaseMapLayer : IDisposable
    {
        private readonly TileOverlay _overlay;

        public BaseMapLayer(ITileProvider tileProvider, TileOverlay overlay)
        {
            TileProvider = tileProvider;
            _overlay = overlay;
        }

        public bool IsDarkBackground { get; private set; }
        
        public ITileProvider TileProvider { get; }

        public TileOverlay Overlay => _overlay;
        
        public void Dispose()
        {
            _overlay.Remove();
        }

        public static BaseMapLayer AddToMap(GoogleMap googleMap, MapTileLayerSource source, float zIndex)
        {
            var tileProvider = new MapTileLayerOverlayProvider(source, 256, 256);

            var opts = new TileOverlayOptions()
                .InvokeTileProvider(tileProvider)
                .InvokeZIndex(zIndex);

            var overlay = googleMap.AddTileOverlay(opts);

            // Here the dark-background flag is copied from the source description.
            return new BaseMapLayer(tileProvider, overlay) {IsDarkBackground = source.IsDarkBackground};
        }

        public static BaseMapLayer AddToMap(GoogleMap googleMap, ITileProvider tileProvider, float zIndex)
        {
            var opts = new TileOverlayOptions()
                .InvokeTileProvider(tileProvider)
                .InvokeZIndex(zIndex);

            var overlay = googleMap.AddTileOverlay(opts);

            // A provider that reports its own theme through IAppThemeAware decides the flag.
            // Otherwise the app theme active at this moment is used, and the flag is not updated
            // if that theme changes later.
            var isDarkTheme = tileProvider is IAppThemeAware themeAware ? themeAware.Theme == AppTheme.Dark : AppThemeHelper.ActiveTheme == AppTheme.Dark;
            
            return new BaseMapLayer(tileProvider, overlay) {IsDarkBackground = isDarkTheme};
        }

        /// <summary>
        /// Builds each tile URL by filling the "{x}", "{y}", "{z}" and subdomain placeholders of
        /// the source's URL template.
        /// </summary>
        private sealed class MapTileLayerOverlayProvider : UrlTileProvider
        {
            private readonly string[] _subdomains;
            private readonly string _url;

            public MapTileLayerOverlayProvider(MapTileLayerSource source, int width, int height) : base(width, height)
            {
                // "{c}" is rewritten to "{s}" so both subdomain placeholder spellings go through
                // the same substitution.
                _url = source.Url.Replace("{c}", "{s}");
                // Subdomains are only set up when the template actually has a placeholder for
                // them; otherwise the list is empty and the substitution below is skipped.
                _subdomains = _url.Contains("{s}") ? new[] { "a", "b", "c" } : Array.Empty<string>();
            }

            public override URL GetTileUrl(int x, int y, int zoom)
            {
                var url = _url
                    .Replace("{x}", x.ToString())
                    .Replace("{y}", y.ToString())
                    .Replace("{z}", zoom.ToString());

                if (_subdomains != null && _subdomains.Length > 0)
                {
                    // Spreads neighbouring tiles across the subdomains; for tile x=5, y=3 the
                    // index is (5+3) % 3 = 2, giving "c".
                    url = url.Replace("{s}", _subdomains[(x + y) % _subdomains.Length]);
                }
                
                // If the filled-in template is not a valid URL, the Java URL constructor throws.
                return new URL(url);
            }
        }
    }
}
