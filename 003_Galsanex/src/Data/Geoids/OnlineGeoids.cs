using System.Net.Http;
using System.Xml.Serialization;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using Microsoft.Extensions.Logging;

namespace Galsanex.Data.Geoids;

[XmlRoot("Geoids")]
public class OnlineGeoids
{
    public const string EndPoint = "Content/geoids/geoids.xml";

    private static OnlineGeoids _instance;

    [XmlElement("Geoid")]
    public List<GeoidInfo> Geoids { get; set; }

    /// <summary>
    /// Fetches the list of available geoids from the website and returns them as a list of GeoidInfo objects.
    /// If the fetch fails, an empty list is returned and an error is logged.
    /// </summary>
    /// <param name="onlineGeoidsUrl">URL to the geoids.xml file.</param>
    /// <param name="logger">Logger</param>
    /// <returns>List of GeoidInfo or an empty list on error</returns>
    public static async Task<List<GeoidInfo>> GetOnlineGeoids(Uri onlineGeoidsUrl, ILogger logger)
    {
        try
        {
            var response = await FetchGeoids(onlineGeoidsUrl, logger);
            // The list is copied so callers cannot change the cached instance; a document with no
            // Geoid elements still deserializes, and the copy then throws, which the general catch
            // logs as an error.
            return new List<GeoidInfo>(response.Geoids);
        }
        catch (Exception ex) when (ex.IsNetworkException())
        {
            logger.LogWarning("Failed to download online geoids because of network issues");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to download online geoids");
        }

        return [];
    }

    private static async Task<OnlineGeoids> FetchGeoids(Uri onlineGeoidsUrl, ILogger logger)
    {
        // The check is not locked, so overlapping first calls can each download and the last one
        // to finish wins.
        if (_instance == null)
        {
            using var client = new HttpClient();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // A failed or timed-out download leaves the cache empty, so the next call retries.
            client.Timeout = TimeSpan.FromSeconds(5);
            var content = await client.GetStringAsync(onlineGeoidsUrl);
            _instance = DeserializeGeoidGallery(content);
            logger.LogInformation($"Fetched {_instance.Geoids?.Count} geoids in {stopwatch.ElapsedMilliseconds} ms");
        }

        return _instance;
    }

    private static OnlineGeoids DeserializeGeoidGallery(string templateConfig)
    {
        var serializer = new XmlSerializer(typeof(OnlineGeoids));
        using var stringReader = new StringReader(templateConfig);

        return (OnlineGeoids)serializer.Deserialize(stringReader);
    }
}
