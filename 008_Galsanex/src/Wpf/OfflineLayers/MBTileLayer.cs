/*
 * Shows map tiles read from an MBTiles database and follows a layer option object for opacity and
 * z-order. The constructor subscribes to the option's PropertyChanged and applies opacity at once.
 * Later Opacity and ZIndex changes are queued to the UI thread. UpdateFile swaps the tile source:
 * it skips a path that is already loaded, disposes the old source, clears values taken from
 * metadata, then loads the new file's data, metadata and source. Dispose unsubscribes, disposes
 * the option and starts disposing the tile data.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MapControl;
using Microsoft.Extensions.Logging;
using GARRINIX.Geometry; using Galsanex.Data;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.OfflineLayers
{
    using BoundingBox = MapControl.BoundingBox;
    /// <summary>
    /// Tile Layer that uses MBTile files (See https://docs.mapbox.com/help/glossary/mbtiles/) as the tile source
    /// </summary>
    public class MBTileLayer : MapTileLayer, IDisposable
    {
        /// <summary>
        /// Supplies the Opacity and ZIndex for this layer. It is disposed together with the layer
        /// in Dispose.
        /// </summary>
        private readonly OfflineLayerOption _layerOption;

        /// <summary>
        /// Gets the tile database
        /// </summary>
        public MBTileData TileData { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public MBTileLayer(OfflineLayerOption layerOption)
        {
            _layerOption = layerOption;
            _layerOption.PropertyChanged += OnLayerPropertyChanged;
            // Only opacity is applied at construction. ZIndex takes effect on its first change.
            InvalidateOpacity();


        }

        private void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Apply opacity change
            if (e.PropertyName == nameof(OfflineLayerOption.Opacity) )
            {
                // Opacity and ZIndex are dependency properties, so the updates go through
                // BeginInvokeOnUI.
                Application.Current.BeginInvokeOnUI(InvalidateOpacity);
            }
            if (e.PropertyName == nameof(OfflineLayerOption.ZIndex))
            {
                Application.Current.BeginInvokeOnUI(InvalidateZIndex);
            }
        }

        private void InvalidateZIndex()
        {
            // A null ZIndex leaves the current z-order as it is, whereas a null opacity resets to
            // 1.
            if (_layerOption.ZIndex.HasValue)
            {
                Panel.SetZIndex(this, _layerOption.ZIndex.Value);
            }
        }

        private void InvalidateOpacity()
        {
            if (_layerOption.Opacity.HasValue)
            {
                Opacity = _layerOption.Opacity.Value;
            }
            else
            {
                // No opacity set means fully opaque.
                Opacity = 1;
            }
        }

        /// <summary>
        /// Gets the Center point from Metadata
        /// </summary>
        public Point2D Center { get; private set; }

        /// <summary>
        /// Gets the Bounds from the meta data
        /// </summary>
        public BoundingBox Bounds { get; private set; }

        /// <summary>
        /// Create the tile source based on the tile data.
        /// </summary>
        protected virtual MBTileSource CreateTileSource(MBTileData tileData)
        {
            // Virtual so that a subclass can supply a different source built from the same tile
            // data.
            return new MBTileSource(tileData);
        }


        /// <summary>
        /// Update the tile layer with the given mbtile file.  Null/Empty will remove the file.
        /// </summary>
        public async Task UpdateFile(string file, IMapLayerService mapLayerService, OfflineLayer layer)
        {
            // Clear Values that we set
            if (TileSource is MBTileSource tileSource)
            {
                // Reloading the same path does nothing, so the open database is kept.
                if (tileSource.TileData.Filepath == file)
                {
                    return;
                }
                // Disposing the old source also disposes its MBTileData before a new database is
                // opened.
                await tileSource.DisposeAsync();
            }
            ClearValue(TileSourceProperty); // Clear so we can revert to metadata
            // Name, description and zoom limits are cleared so a previous file's values don't
            // linger when the new file lacks them.
            ClearValue(SourceNameProperty);
            ClearValue(DescriptionProperty);
            ClearValue(MinZoomLevelProperty);
            ClearValue(MaxZoomLevelProperty);

            // Blanks cause a crash
            if (string.IsNullOrEmpty(file))
            {
                // A null or empty file leaves the layer with no tile source and with its metadata
                // values cleared.
                TileSource = null;
                return;
            }

            // Load from file
            try
            {
                // The logger is named after the file, for example maps/area.mbtiles logs as area.
                TileData = await MBTileData.CreateAsync(file, App.LogProvider!.CreateLogger(Path.GetFileNameWithoutExtension(file)), layer, mapLayerService, true);
                LoadMetaData(file, TileData);
                // The source is set last, so a failure while opening the file leaves the layer
                // with no source.
                TileSource = CreateTileSource(TileData);
            }
            catch(Exception ex)
            {
                // Errors are logged and not rethrown, so awaiting UpdateFile never reports the
                // failure.
                App.Logger!.LogError(ex, "Failed to load MB Tile database");
            }
        }




        /// <summary>
        /// Forces a redraw of tiles
        /// </summary>
        public void RedrawTiles()
        {
            // Runs synchronously on the layer's dispatcher. Passing true asks MapControl to
            // refresh the tiles.
            Dispatcher.Invoke(() => UpdateTileLayer(true));
        }

        /// <summary>
        /// Load attributes from the meta data table
        /// </summary>
        private void LoadMetaData(string file, MBTileData tileData)
        {
            try
            {
                // Center and Bounds keep their previous values when the database lacks them,
                // because UpdateFile does not clear them.
                if (tileData.CenterPoint != null)
                {
                    Center = tileData.CenterPoint;
                }

                if (tileData.BoundingBox != null)
                {
                    // MapControl's BoundingBox takes south, west, north and east in that order.
                    Bounds = new BoundingBox(tileData.BoundingBox.South, tileData.BoundingBox.West, tileData.BoundingBox.North, tileData.BoundingBox.East);
                }

                if (tileData.Metadata.TryGetValue("name", out string? value))
                {
                    SourceName = value;
                }


                if (tileData.Metadata.TryGetValue("description", out value))
                {
                    Description = value;
                }

                // Zoom levels are stored as text. A missing or non-integer value leaves the
                // default that was restored by ClearValue.
                if (tileData.Metadata.TryGetValue("minzoom", out value) && int.TryParse(value, out int minZoom))
                {
                    MinZoomLevel = minZoom;
                }

                if (tileData.Metadata.TryGetValue("maxzoom", out value) && int.TryParse(value, out int maxZoom))
                {
                    MaxZoomLevel = maxZoom;
                }
            }
            catch (Exception ex)
            {
                // Metadata errors only log a warning, and UpdateFile still sets the tile source.
                App.Logger!.LogWarning(ex, $"Failed to load offline map meta data from: {file}");
            }
        }

        public void Dispose()
        {
            if (_layerOption != null)
            {
                _layerOption.PropertyChanged -= OnLayerPropertyChanged;
                _layerOption.Dispose();
            }

            // Disposal of the tile data is started but not awaited.
            TileData?.DisposeAsync().AsTask();
        }
    }
}
