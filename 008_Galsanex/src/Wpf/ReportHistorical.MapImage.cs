/*
 * Renders the live map view into the historical report's map image by reshaping the view
 * temporarily and then putting it back. LoadImageAsync saves the view's size, center, zoom and
 * clustering flag. It hides the location pin, fits the view to the requested area and turns off
 * tile fading. It then awaits ToImage, passing a callback that runs WaitForTilesToUpdateAsync for
 * tile layers, and stores the result in _mapImage. After that it restores each saved value,
 * setting zoom last.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using DevExpress.XtraReports.UI;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using MapControl;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf
{
    /// <summary>
    /// Summary description for HistoricalReport.
    /// </summary>
    public partial class ReportHistorical : XtraReport
    {
        private async Task LoadImageAsync(ProgressMessage msg, Views.MapView mapView, float mapWidth, float mapHeight)
        {
            var map = mapView.Map;
            // Width and Height are the requested sizes saved for restoring, while ActualWidth and
            // ActualHeight are the rendered size used to choose how the map area is fitted.
            var origWidth = mapView.Width;
            var origHeight = mapView.Height;
            var width = mapView.ActualWidth;
            var height = mapView.ActualHeight;
            var origLocation = map.Center;
            var disableClustering = mapView.DisableClustering;

            var origZoom = map.ZoomLevel;

            // Hide the current location pin and accuracy, visible if location tracking is on
            mapView.CurrentLocationPin.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            mapView.HorizontalAccuracyEllipse.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            mapView.DisableClustering = true;

            // Both requested dimensions exceed the rendered view, so the view grows and zooms in.
            // Example: 1600x900 on an 800x600 view gives ratios 2 and 1.5. The smaller, 1.5, is
            // used (capped at 2), and ZoomLevel rises by ln 1.5 ≈ 0.41.
            if (mapWidth > width && mapHeight > height)
            {
                var zoomRatioW = Math.Max(mapWidth / width, 1);
                var zoomRatioH = Math.Max(mapHeight / height, 1);
                var zoomRatio = Math.Min(2, Math.Min(zoomRatioW, zoomRatioH));
                mapView.Width = mapWidth;
                mapView.Height = mapHeight;
                if (zoomRatio > 1)
                    map.ZoomLevel += Math.Log(zoomRatio);
                map.Center = origLocation;
            }
            else
            {
                // Otherwise the map area is fitted inside the rendered size at the requested
                // aspect ratio. Example: 1000x500 (ratio 2) on an 800x300 view takes the first
                // branch and becomes 600x300.
                var ratio = mapWidth / mapHeight;
                if (width < mapWidth)
                {
                    mapView.Width = mapWidth = (float)(height * ratio);
                    mapView.Height = mapHeight = (float)height;
                }
                else if (height < mapHeight)
                {
                    mapView.Height = mapHeight = (float)(width / ratio);
                    mapWidth = (float)width;
                }
                else if (width < height)
                {
                    mapView.Height = mapHeight = (float)(width / ratio);
                    mapWidth = (float)width;
                }
                else
                {
                    mapView.Width = mapWidth = (float)(height * ratio);
                    mapView.Height = mapHeight = (float)height;
                }
            }

            // High quality page setup renders at 300 DPI; otherwise, including when _pageSetup is
            // null, 100.
            var targetDpi = _pageSetup?.IsHighQuality == true ? 300 : 100;

            // Scale and logo overlays are always included; the user description flag is added only
            // when a description image source exists.
            var bottomOverlays = (int)MapLabelBottomFlags.MapScaleAndLogo | (mapView.DescriptionImage?.Source != null ? (int)MapLabelBottomFlags.UserDescription : 0);

            // The fade duration is static, so zeroing it affects every map until the saved value
            // is put back after the capture.
            var animFade = MapBase.ImageFadeDuration;
            MapBase.ImageFadeDuration = TimeSpan.Zero;

            // imageLoader stays null unless the layer is a MapTileLayer whose loader is an
            // ObservableTileImageLoader; the tile wait then relies on pending tiles alone.
            ObservableTileImageLoader? imageLoader = null;
            if (map.MapLayer is MapTileLayer layer)
                imageLoader = layer.TileImageLoader as ObservableTileImageLoader;

            App.Logger.LogDebug("Generating map image");

            // The tile wait only runs when the map layer is a MapTileLayer; other layers are
            // captured without waiting.
            _mapImage = await ToImage(map, new Size(mapWidth, mapHeight), targetDpi, async () => { if (map.MapLayer is MapTileLayer tileLayer) await WaitForTilesToUpdateAsync(tileLayer, imageLoader); }, () => FindOverlaysOnTop(map, int.MaxValue, bottomOverlays)).ConfigureAwait(true);

            App.Logger.LogDebug("Restoring map state");
            MapBase.ImageFadeDuration = animFade;

            mapView.Height = origHeight;
            mapView.Width = origWidth;
            map.Center = origLocation;

            mapView.DisableClustering = disableClustering;

            mapView.DescriptionTextBlock.Visibility = Visibility.Visible; // In case we made is invisible when changing width
            // Make map info visible again
            mapView.MapScale.SetCurrentValue(UIElement.OpacityProperty, 1d);
            mapView.DescriptionImage?.SetCurrentValue(UIElement.OpacityProperty, 1d);
            // Might as well just use opacity, but some of the text in the parent stack panel can be too long to show so we need to hide it
            (VisualTreeHelper.GetParent(mapView.DescriptionTextBlock) as UIElement)?.SetCurrentValue(UIElement.OpacityProperty, 1d);
            // The pin and accuracy ellipse hidden at the start are shown again only while the view
            // model's GeoLocator is listening.
            if (map.DataContext is IMapViewModel { GeoLocator.IsListening: true })
            {
                // Make current Location Pin and accuracy visible again if Location Tracking was turned on when the report was generated
                mapView.CurrentLocationPin.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Visible);
                mapView.HorizontalAccuracyEllipse.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Visible);
            }
            map.ZoomLevel = origZoom;
        }

        /// <summary>
        /// Polls after a 50 ms start delay, then every 100 ms, while the loader reports loading or
        /// any tile is pending.
        /// </summary>
        private static async Task<TimeSpan> WaitForTilesToUpdateAsync(MapTileLayer layer, ObservableTileImageLoader? imageLoader)
        {
            App.Logger.LogDebug("Waiting for tiles to update");
            var watch = Stopwatch.StartNew();

            var tileCount = layer.Tiles.Count;
            await Task.Delay(50);
            while (imageLoader?.IsLoading == true || layer.Tiles.Any(t => t.IsPending))
            {
                // Checked before each delay, so the wait ends shortly after 10 seconds and the
                // capture goes ahead with whatever tiles have arrived.
                if (watch.Elapsed.TotalSeconds > 10)
                {
                    App.Logger.LogWarning("Failed to download all the tiles in expected time for PDF report");
                    break;
                }

                App.Logger.LogDebug($"Loading {layer.Tiles.Count(t => t.IsPending)}/{layer.Tiles.Count} tiles");
                tileCount = layer.Tiles.Count;
                await Task.Delay(100).ConfigureAwait(true); // Seems to schedule another Tile load at the original zoom after so wait more
            }

            App.Logger.LogInformation($"Loaded PDF map images ({layer.Tiles.Count}) after {watch.ElapsedMilliseconds} ms");

            return watch.Elapsed;
        }
    }
}
