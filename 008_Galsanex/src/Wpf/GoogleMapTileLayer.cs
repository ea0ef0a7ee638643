using System.Net.Http.Json;
using System.Text.Json;
using MapControl;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf;

/// <summary>
/// A tile layer of the Google 2D map tiles. Their URL carries a session token: the layer asks
/// for a session of the source's map type once it is loaded and then fills the token into the
/// source's URL template.
/// </summary>
public class GoogleMapTileLayer : MapTileLayer
{
    private readonly MapTileLayerSource _layerSource;

    public GoogleMapTileLayer(MapTileLayerSource layerSource)
    {
        _layerSource = layerSource ?? throw new ArgumentNullException(nameof(layerSource));
        SourceName = layerSource.DisplayName;
        Description = layerSource.Description;
        MaxZoomLevel = layerSource.MaxZoom ?? 22;
        TileImageLoader = new ObservableTileImageLoader();
        Loaded += async (_, _) => await StartSessionAsync();
    }

    private async Task StartSessionAsync()
    {
        if (TileSource != null)
        {
            return;
        }

        try
        {
            // Hybrid is satellite imagery with the road layer over it; terrain needs the road layer too.
            object session = _layerSource.Source switch
            {
                MapTileSource.GoogleSatellite => new { mapType = "satellite", language = "en-US", region = "US" },
                MapTileSource.GoogleHybrid => new { mapType = "satellite", language = "en-US", region = "US", layerTypes = new[] { "layerRoadmap" } },
                MapTileSource.GoogleTerrain => new { mapType = "terrain", language = "en-US", region = "US", layerTypes = new[] { "layerRoadmap" } },
                _ => new { mapType = "roadmap", language = "en-US", region = "US" },
            };
            using var response = await ImageLoader.HttpClient.PostAsJsonAsync(
                $"https://tile.googleapis.com/v1/createSession?key={MapTileLayerSource.GoogleMapsKey}", session);
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var token = json.RootElement.GetProperty("session").GetString();
            TileSource = new TileSource { UriTemplate = _layerSource.Url.Replace(MapTileLayerSource.SessionTokenPlaceholder, token) };
        }
        catch (Exception ex)
        {
            App.Logger.LogError(ex, "Google map tiles session failed: {Message}", ex.Message);
        }
    }
}
