/*
 * Turns entries of an online template catalogue into selectable template options and downloads
 * each template on demand. GetOnlineTemplates fetches and parses the catalogue XML once and caches
 * it in the static TemplateGallery for later calls. It then wraps each entry in an option, and any
 * failure is logged and yields null. GetTemplate downloads and deserializes a template on first
 * request and returns the cached copy afterwards.
 */
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net.Http;
using System.Xml.Serialization;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public class OnlineTemplateOption : TemplateOption {
    private readonly OnlineTemplate _templateInfo;
    private ProjectTemplate? _template;
    
    /// <summary>
    /// One shared client serves template downloads for every instance.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient();
    
    public static TemplateGallery? TemplateGallery { get; set; }

    public OnlineTemplateOption(OnlineTemplate template)
        : base(template.Name, (AppIcon)template.Icon, TemplateType.Predefined) {

        var date = DateTimeOffset.FromUnixTimeSeconds(template.UnixTime);
        // The short date pattern "d" follows the current culture. Date holds the UTC clock time,
        // because FromUnixTimeSeconds yields a zero-offset value.
        DisplayDate = date.ToString("d");
        Date = date.DateTime;
        _templateInfo = template;

        // A missing or empty color leaves the color set by the base class in place.
        if (!string.IsNullOrEmpty(template.Color)) {
            Color = template.Color;
        }

        Description = template.Description;
    }

    public override string DisplayDate { get; }
    public override string GroupName => StringResources.Template_OnlineTemplates;
    public override DateTime? Date { get; }
    public override ProjectTemplate? CachedTemplate => _template;

    public override async Task<ProjectTemplate?> GetTemplate() {
        // A failed download or parse throws out of this method and leaves the cache empty, so the
        // next call tries again.
        if (_template == null) {
            var templateConfig = await HttpClient.GetStringAsync(_templateInfo.Url);
            _template = ProjectTemplate.Deserialize(templateConfig);
        }

        return _template;
    }

    public override Task Load() {
        return Task.CompletedTask;
    }

    public static async Task<ICollection<TemplateOption>?> GetOnlineTemplates(HttpClient client, Uri onlineTemplatesUrl, ILogger logger) {
        try {
            var config = await FetchTemplateGallery(client, onlineTemplatesUrl, logger);
            return config.Templates.Select(t => (TemplateOption)new OnlineTemplateOption(t)).ToList();
        } catch (HttpRequestException ex) {
            logger.LogWarning(ex, "Failed to fetch online templates");
        } catch (Exception ex) {
            logger.LogError(ex, "Failed to download online templates");
        }

        return null;
    }

    private static async Task<TemplateGallery> FetchTemplateGallery(HttpClient client, Uri onlineTemplatesUrl, ILogger logger) {
        // Once a gallery is cached it is reused, so the client, URL and logger passed to later
        // calls are not used for fetching.
        if (TemplateGallery == null) {
            var stopwatch = Stopwatch.StartNew();
            // The 5-second limit is set on the caller's own client, so it also applies to that
            // client's later requests.
            client.Timeout = TimeSpan.FromSeconds(5);
            var templateConfig = await client.GetStringAsync(onlineTemplatesUrl);
            TemplateGallery = DeserializeTemplateConfig(templateConfig);

            logger.LogInformation($"Fetched {TemplateGallery.Templates?.Count} online templates in {stopwatch.ElapsedMilliseconds} ms");
        }

        return TemplateGallery!;
    }

    private static TemplateGallery? DeserializeTemplateConfig(string templateConfig) {
        var xmlSerializer = new XmlSerializer(typeof(TemplateGallery));
        using (var reader = new StringReader(templateConfig)) {
            return (TemplateGallery?)xmlSerializer.Deserialize(reader);
        }
    }
}
