/*
 * A WPF image that shows one offline raster layer on a MapControl map panel. CreateAsync opens the
 * layer file read-only through a connection manager, decodes it into a BitmapImage and wraps it in
 * a MapImage with its LayerSource set. Setting LayerSource subscribes to the option's property
 * changes and the layer's metadata changes, then applies offset bounds, opacity and any rotation
 * from project metadata. Later events reapply opacity, offset bounds and z-index, and metadata
 * changes raised off the UI thread are queued onto the dispatcher first.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.IO; using Galsanex.Services;
using MapControl;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.OfflineLayers
{
    using BoundingBox = MapControl.BoundingBox;
    public class MapImage : System.Windows.Controls.Image
    {
        public MapImage()
        {
            // Fill stretches the bitmap to whatever box the panel assigns, ignoring aspect ratio;
            // 0.85 opacity stays until an option or metadata supplies one.
            this.Stretch = Stretch.Fill;
            this.Opacity = .85;
        }

        private OfflineLayerOption _layerSource;

        public static async Task<MapImage> CreateAsync(OfflineLayerOption layerSource)
        {
            var result = await layerSource.Layer.ConnectAsync(new ResourceConnectionManager<FileStream>(() => new FileStream(layerSource.Layer.Path.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read),
                async (filestream) => await filestream.DisposeAsync(), closeConnectionAfterUse: true), (filestream) =>
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the stream can be disposed
                    // after use (closeConnectionAfterUse) without losing the pixels.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = filestream;
                    image.EndInit();

                    return image;
                });

            var mapImage = new MapImage
            {
                LayerSource = layerSource,
                Source = result,
            };

            return mapImage;
        }

        public BoundingBox BoundingBox
        {
            // The box is stored as a MapPanel attached property, which the panel reads to place
            // and size this element.
            get => MapControl.MapPanel.GetBoundingBox(this);
            set => MapControl.MapPanel.SetBoundingBox(this, value);
        }

        public OfflineLayerOption LayerSource
        {
            get => _layerSource; set
            {
                // Reassigning the same instance returns early, so handlers are not attached twice.
                if (ReferenceEquals(value, _layerSource)) return;

                var offlineLayer = value?.Layer;

                if (_layerSource != null)
                {
                    _layerSource.PropertyChanged -= OnLayerOptionsPropertyChanged;
                }

                if (offlineLayer != null)
                {
                    // Removing before the += below keeps a single handler on this layer even if it
                    // was already attached.
                    offlineLayer.MetaDataChanged -= OnLayerMetaDataChanged;
                }

                _layerSource = value;

                // A null option, or one without a layer, is stored but nothing is subscribed or
                // applied, including the option's own PropertyChanged.
                if (offlineLayer == null)
                {
                    return;
                }

                offlineLayer.MetaDataChanged += OnLayerMetaDataChanged;
                value.PropertyChanged += OnLayerOptionsPropertyChanged;

                // A missing offset counts as 0 meters, so an option with no offsets uses the
                // layer's plain bounds.
                var offsetBounds = offlineLayer.GetOffsetBounds(value.XOffsetMeters.GetValueOrDefault(), value.YOffsetMeters.GetValueOrDefault());
                if (offsetBounds != null)
                {
                    BoundingBox = ToBoundingBox(offsetBounds);
                }
                if (value.Opacity.HasValue)
                    this.Opacity = value.Opacity.Value;
                if (offlineLayer.MetaData is ProjectReferenceLayerMetaData)
                {
                    var projectData = ((ProjectReferenceLayerMetaData)offlineLayer.MetaData)?.ImageMetaData;
                    if (projectData != null)
                    {
                        if (projectData.Rotation.HasValue)
                        {
                            // The angle is in degrees and turns about the element's top-left
                            // corner, since no center is given.
                            RenderTransform = new RotateTransform(projectData.Rotation.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any option change reapplies opacity, but bounds are recomputed only when at least one
        /// offset has a value.
        /// </summary>
        private void OnLayerOptionsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (LayerSource.Opacity.HasValue)
            {
                this.Opacity = LayerSource.Opacity.Value;
            }

            if (LayerSource.XOffsetMeters.HasValue || LayerSource.YOffsetMeters.HasValue)
            {
                var offsetBounds = LayerSource?.Layer?.GetOffsetBounds(LayerSource.XOffsetMeters.GetValueOrDefault(),
                    LayerSource.YOffsetMeters.GetValueOrDefault());
                if (offsetBounds != null)
                {
                    BoundingBox = ToBoundingBox(offsetBounds);
                }
            }

            if (e.PropertyName == nameof(OfflineLayerOption.ZIndex))
            {
                InvalidateZIndex();
            }
        }

        void InvalidateZIndex()
        {
            // A null ZIndex leaves the previously set value in place.
            if (_layerSource.ZIndex.HasValue)
            {
                this.SetValue(Panel.ZIndexProperty, _layerSource.ZIndex.Value);
            }
        }

        static BoundingBox ToBoundingBox(GeographicBoundingBox box)
        {
            // MapControl takes the edges in south-west order as south, west, north, east.
            return new BoundingBox(box.South, box.West, box.North, box.East);
        }

        void OnLayerMetaDataChanged(object sender, EventArgs e)
        {
            // BeginInvoke queues the update without waiting, so the raising thread is not blocked.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(InvalidateMetaData);
                return;
            }

            InvalidateMetaData();
        }

        /// <summary>
        /// Only the metadata opacity is applied here, so it overrides the option's opacity until
        /// the option raises another change.
        /// </summary>
        void InvalidateMetaData()
        {
            var metaData = this.LayerSource?.Layer?.MetaData;
            if (metaData != null)
            {
                if (metaData.Opacity.HasValue)
                {
                    this.Opacity = metaData.Opacity.Value;
                }
            }

            // The bounds are taken with the option's offsets.
            var offsetBounds = LayerSource?.Layer?.GetOffsetBounds(LayerSource.XOffsetMeters.GetValueOrDefault(),
                LayerSource.YOffsetMeters.GetValueOrDefault());
            if (offsetBounds != null)
            {
                BoundingBox = ToBoundingBox(offsetBounds);
            }
        }
    }
}
