/*
 * Builds the list of project template options offered to the user. GetTemplates always starts from
 * the JSON templates in the templates directory. For a new project it then appends one option per
 * available project database, followed by the predefined templates: the basic one, four samples
 * parsed from embedded UTF-8 JSON resources, the basic relationship template and, only when
 * advanced form features are allowed, the vet template. Template files that fail to load are
 * logged and skipped, so one bad file does not stop the rest.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;

namespace Galsanex.Services;

public class TemplateLoader : ITemplateLoader
{
    private readonly IApplication _app;
    private readonly ILocations _locations;
    private readonly ILogger _logger;
    private readonly IProjectRegistry _projectRegistry;

    public TemplateLoader(IApplication app, IProjectRegistry projectRegistry, ILocations locations, ILogger logger)
    {
        _app = app;
        _projectRegistry = projectRegistry;
        _locations = locations;
        _logger = logger;
    }

    public async Task<List<TemplateOption>> GetTemplates(bool isForNewProject = false)
    {
        _logger.LogDebug("Loading templates...");

        var templates = await GetFileTemplates();

        // The returned order follows the additions: file templates first, then databases, then the
        // predefined entries in the order written below.
        if (isForNewProject)
        {
            var databases = await GetProjectDatabaseTemplateOptions().ConfigureAwait(false);
            templates.AddRange(databases);

            templates.Add(new PredefinedTemplate(ReservedTemplates.GetBasicTemplate()));
            templates.Add(new PredefinedTemplate(GetUtilitySample()));
            templates.Add(new PredefinedTemplate(GetIrrigationSample()));
            templates.Add(new PredefinedTemplate(GetWaterUtilitiesSample()));
            templates.Add(new PredefinedTemplate(GetTreeSample()));
            templates.Add(new PredefinedTemplate(ReservedTemplates.GetBasicRelationshipTemplate()));
            if (TemplateDesignerViewModel.AllowAdvancedFormFeatures)
            {
                // GetVetTemplate returns a tuple; only its first item is used as the template.
                templates.Add(new PredefinedTemplate(ReservedTemplates.GetVetTemplate().Item1));
            }
        }

        // The count covers every option added, not only the file-based ones.
        _logger.LogDebug($"Found {templates.Count} existing template sources");
        return templates;
    }

    public async Task<List<TemplateOption>> GetProjectDatabaseTemplateOptions()
    {
        // The two false arguments go to the registry as they stand. Each returned storage info
        // becomes one DatabaseTemplate bound to the application, and an empty result gives an
        // empty list.
        var databases = await _projectRegistry.GetAvailableProjectsStorageInfo(false, false);

        var options = new List<TemplateOption>();
        foreach (var database in databases)
        {
            var databaseTemplate = new DatabaseTemplate(database, _app);
            options.Add(databaseTemplate);
        }

        return options;
    }

    /// <summary>
    /// Each sample getter parses its embedded resource again on every call; nothing is cached here.
    /// </summary>
    public static Galsanex.Storage.Template.ProjectTemplate GetUtilitySample()
    {
        return DeserializeTemplate(Resources.Utilities_Standard);
    }

    public static Galsanex.Storage.Template.ProjectTemplate GetIrrigationSample()
    {
        return DeserializeTemplate(Resources.Irrigation_Standard);
    }

    public static Galsanex.Storage.Template.ProjectTemplate GetTreeSample()
    {
        return DeserializeTemplate(Resources.Tree_Survey_example);
    }

    public static Galsanex.Storage.Template.ProjectTemplate GetWaterUtilitiesSample()
    {
        return DeserializeTemplate(Resources.Water_Utilities_example);
    }

    private static Galsanex.Storage.Template.ProjectTemplate DeserializeTemplate(byte[] templateBytes)
    {
        // Resource bytes are decoded as UTF-8 text before the template's JSON deserializer sees
        // them.
        var json = System.Text.Encoding.UTF8.GetString(templateBytes);
        return Galsanex.Storage.Template.ProjectTemplate.Deserialize(json);
    }

    private async Task<List<TemplateOption>> GetFileTemplates()
    {
        var templates = new List<TemplateOption>();

        var templatesDir = _locations.TemplatesDirectory;
        // A missing directory is not an error: it yields an empty list, and GetTemplates can still
        // add the database and predefined options.
        if (!Directory.Exists(templatesDir))
        {
            return templates;
        }

        // Only top-level *.json files are read; subdirectories are not searched. A template is
        // added only after Load completes, so a file whose constructor or Load throws never
        // reaches the list.
        var files = Directory.GetFiles(templatesDir, "*.json");
        foreach (var file in files)
        {
            try
            {
                var template = new FileTemplate(file);
                await template.Load().ConfigureAwait(false);
                templates.Add(template);
            }
            catch (Exception ex)
            {
                // The exception message doubles as the log message text.
                _logger.LogWarning(ex, ex.Message);
            }
        }

        return templates;
    }
}
