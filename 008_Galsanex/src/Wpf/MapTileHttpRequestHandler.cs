/*
 * Sends map tile requests and, after any tile response comes back as 429 Too Many Requests,
 * reroutes later Google satellite tile requests to the USGS National Map template. Other failed
 * tile responses are logged as warnings. The shared static flag switches the handler into
 * rerouting mode. After that, failures are no longer logged, and a toast is shown once.
 */
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Map;
using Galsanex.Wpf.Properties;

namespace Galsanex.Wpf;

/// <summary>
/// Handles HTTP requests for map tiles and logs warnings when the request fails.
/// Also shows a toast notification when Google Maps quota has been exceeded
/// </summary>
public class MapTileHttpRequestHandler : DelegatingHandler
{
    /// <summary>
    /// Static, so a 429 seen by any instance turns on rerouting for every instance for the rest of
    /// the process; the shown code only ever sets it to true.
    /// </summary>
    public static bool QuotaExceeded { get; private set; } = false;

    public MapTileHttpRequestHandler()
    {
        // Set the inner handler to a new HttpClientHandler
        InnerHandler = new HttpClientHandler();
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (QuotaExceeded)
        {
            var googleUri = new Uri(MapTileLayerSource.GoogleSatellite.Url!);
            // Only the Google host with a "2dtiles" path is rerouted; other requests pass through
            // unchanged even after the quota is hit.
            if (request.RequestUri?.Host == googleUri.Host && request.RequestUri.LocalPath.Contains("2dtiles"))
            {
                // The last three path segments are taken as z, x and y, so "/a/2dtiles/5/10/12"
                // gives (5, 10, 12), which fills the USGS {z}, {x} and {y} placeholders.
                var (z, x, y) = ParseTilePath(request.RequestUri.LocalPath);
                var usgsTileUrl = MapTileLayerSource.USGSNationalMap.Url!.Replace("{x}", x.ToString())
                    .Replace("{y}", y.ToString())
                    .Replace("{z}", z.ToString());
                request.RequestUri = new Uri(usgsTileUrl);
                App.Logger.LogWarning("Rerouting tile request to {url}", usgsTileUrl);
            }
        }

        var response = await base.SendAsync(request, cancellationToken);
        // Once the flag is set, failed responses, including failed rerouted USGS requests, are
        // returned without logging.
        if (!response.IsSuccessStatusCode && !QuotaExceeded)
        {
            App.Logger.LogWarning("Failed to retrieve map tile {RequestUriHost}{RequestUriLocalPath} {ResponseStatusCode}", request.RequestUri?.Host, request.RequestUri?.LocalPath, response.StatusCode);

            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                if (!QuotaExceeded)
                {
                    // Shows the toast only on the first 429, because the flag is set right after
                    // it.
                    ToastNotification.ShowWarning(StringResources.GoogleImagery_Unavailable).SafeFireAndForget(App.Logger);
                }

                QuotaExceeded = true;
                App.Logger.LogError("Map tile quota exceeded");
            }
        }


        return response;
    }

    public static (int z, int x, int y) ParseTilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path cannot be null or empty.", nameof(path));
        }

        // RemoveEmptyEntries drops the empty segments made by leading, trailing or doubled
        // slashes; int.Parse below throws FormatException if the last three segments are not
        // integers.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 3)
        {
            throw new ArgumentException("Path does not contain enough segments.", nameof(path));
        }

        // Assuming the path ends with "{z}/{x}/{y}"
        var z = int.Parse(segments[^3]);
        var x = int.Parse(segments[^2]);
        var y = int.Parse(segments[^1]);

        return (z, x, y);
    }
}
