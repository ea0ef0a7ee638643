/*
 * Builds a MapControl tile layer for a layer source. Bing sources get a BingMapTileLayer in the
 * matching mode. Google sources get a GoogleMapTileLayer built from the source. Any other source
 * gets a plain URL-template layer that loads its images through ObservableTileImageLoader.
 */
using MapControl;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf;

public static class MapTileLayerFactory
{
    public static MapTileLayer Create(MapTileLayerSource layerSource)
    {
        ArgumentNullException.ThrowIfNull(layerSource);
        switch (layerSource.Source)
        {
            case MapTileSource.BingAerial:
            case MapTileSource.BingMapsRoad:
            case MapTileSource.BingHybrid:
                BingMapTileLayer layer = new()
                {
                    Mode = layerSource.Source switch
                    {
                        MapTileSource.BingHybrid => BingMapTileLayer.MapMode.AerialWithLabels,
                        MapTileSource.BingMapsRoad => BingMapTileLayer.MapMode.Road,
                        _ => BingMapTileLayer.MapMode.Aerial
                    },
                };

                if (layer.SourceName == null)
                {
                    layer.SourceName = layerSource.DisplayName;
                }

                // If MaxZoom is null, the lifted comparison is false and the layer keeps its own
                // level. The level can only be raised: a layer at 19 with MaxZoom 20 becomes 20,
                // while MaxZoom 18 leaves it at 19.
                if (layer.MaxZoomLevel < layerSource.MaxZoom && layerSource.MaxZoom is int maxZoom)
                {
                    layer.MaxZoomLevel = maxZoom;
                }

                return layer;
            case MapTileSource.GoogleRoad:
            case MapTileSource.GoogleSatellite:
            case MapTileSource.GoogleHybrid:
            case MapTileSource.GoogleTerrain:
                return new GoogleMapTileLayer(layerSource);
        }
        // Fallback for every other source: a null MaxZoom becomes 22.
        return new MapTileLayer
        {
            TileSource = new TileSource
            {
                UriTemplate = layerSource.Url,
            },
            SourceName = layerSource.DisplayName,
            MaxZoomLevel = layerSource.MaxZoom ?? 22,
            TileImageLoader = new ObservableTileImageLoader()
        };
    }
}
