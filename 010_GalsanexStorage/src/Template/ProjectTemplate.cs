using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Diagnostics;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Template;

/// <summary>
/// Represents the project template.
/// </summary>
public class ProjectTemplate
{
    /// <summary>
    /// The standard file name extension for project template files.
    /// </summary>
    public const string Extension = ".json";

    /// <summary>
    /// Initializes a new instance of the project template with the specified
    /// template info, record types, traits, and trait assignments.
    /// </summary>
    /// <param name="templateInfo">the basic information about the template</param>
    /// <param name="forms">the record types in the template</param>
    /// <param name="traits">the traits in the template</param>
    /// <param name="formTraits">the trait to record type assignments in the template</param>
    public ProjectTemplate(
        TemplateInfo templateInfo,
        List<RecordType> forms,
        List<Trait> traits,
        List<RecordTypeTrait> formTraits)
    {
        // TemplateData is not set here and stays null, so ProjectHierarchy returns null until it
        // is assigned.
        TemplateInfo = templateInfo;
        this.Forms = forms;
        this.Traits = traits;
        FormTraits = formTraits;
    }

    /// <summary>
    /// Basic information about the template.
    /// </summary>
    [JsonProperty("info")]
    public TemplateInfo TemplateInfo { get; set; }

    /// <summary>
    /// A list of record types in this project template.
    /// </summary>
    [JsonProperty("recordTypes")]
    public List<RecordType>? Forms { get; set; }

    /// <summary>
    /// A list of traits in this project template.
    /// </summary>
    [JsonProperty("traits")]
    public List<Trait>? Traits { get; set; }

    /// <summary>
    /// A list of trait to record types assignment.
    /// </summary>
    [JsonProperty("recordTraits")]
    public List<RecordTypeTrait>? FormTraits { get; set; }

    /// <summary>
    /// A list of additional template data.
    /// </summary>
    [JsonProperty("templateData")]
    public List<TemplateData>? TemplateData { get; set; }

    /// <summary>
    /// Spatial reference id that projects made from the template use; null leaves the default.
    /// </summary>
    [JsonProperty("srid", NullValueHandling = NullValueHandling.Ignore)]
    public int? Srid { get; set; }

    /// <summary>
    /// Vertical datum of the template's heights as its numeric code; null means the default.
    /// </summary>
    [JsonProperty("verticalDatum", NullValueHandling = NullValueHandling.Ignore)]
    public int? VerticalDatumCode { get; set; }

    /// <summary>
    /// Geoid library id of the geoid model the template's heights refer to, if any.
    /// </summary>
    [JsonProperty("geoidModelId", NullValueHandling = NullValueHandling.Ignore)]
    public string? GeoidModelId { get; set; }

    /// <summary>
    /// Display name of that geoid model.
    /// </summary>
    [JsonProperty("geoidModelName", NullValueHandling = NullValueHandling.Ignore)]
    public string? GeoidModelName { get; set; }

    /// <summary>
    /// Additional project template data for project hierarchy.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string>? ProjectHierarchy =>
        TemplateData?
            .Where(t => t.DataType == TemplateDataType.ProjectHierarchy)
            .OrderBy(t => t.Index)
            .Select(t => t.RecordTypeId!)
            .ToList();

    /// <summary>
    /// Settings that should be in the serializer.
    /// </summary>
    internal static readonly JsonSerializerSettings SerializerSettings = GetSerializerSettings();

    /// <summary>
    /// Deserializes a project template from the specified serialized string.
    /// </summary>
    /// <param name="serialized">the serialized project template</param>
    public static ProjectTemplate? Deserialize(string serialized)
        => JsonConvert.DeserializeObject<ProjectTemplate>(serialized, SerializerSettings);

    /// <summary>
    /// Serializes this project template to a string.
    /// </summary>
    /// <param name="formatting">Whether the resulting string should be pretty-prionted.</param>
    /// <returns>The serialized project template</returns>
    public string Serialize(Formatting formatting = Formatting.Indented)
        => JsonConvert.SerializeObject(this, formatting, SerializerSettings);

    /// <summary>
    /// Saves the template at the specified file path.
    /// </summary>
    /// <param name="filePath">the template file path</param>
    public async Task SaveFile(string filePath)
    {
        // The stored name is forced to match the file name without extension, so "Survey.json"
        // saves with Name "Survey". This replaces TemplateInfo on this instance before writing.
        var fileName = Path.GetFileNameWithoutExtension(filePath);
        if (TemplateInfo.Name != fileName)
            TemplateInfo = TemplateInfo with { Name = fileName };
        await File.WriteAllTextAsync(filePath, Serialize());
    }

    /// <summary>
    /// Null values are omitted, so a null list such as TemplateData does not appear in the output.
    /// </summary>
    internal static JsonSerializerSettings GetSerializerSettings(IContractResolver ignoreNonTemplateResolver) =>
        new() {NullValueHandling = NullValueHandling.Ignore, ContractResolver = ignoreNonTemplateResolver};

    /// <summary>
    /// Built once into SerializerSettings and shared by Serialize and Deserialize.
    /// </summary>
    private static JsonSerializerSettings GetSerializerSettings()
    {
        // Sync bookkeeping on GalsanexData is left out of templates: local timestamps, owner,
        // updater, version and entity type. It is listed in both camelCase and PascalCase
        // spellings.
        var ignoreNonTemplateResolver = new PropertyRenameAndIgnoreSerializerContractResolver();
        ignoreNonTemplateResolver.IgnoreProperty(typeof(GalsanexData),
            "localCreated",
            "localUpdated",
            "ownedBy",
            "updatedBy",
            "version");
        ignoreNonTemplateResolver.IgnoreProperty(typeof(GalsanexData),
            "LocalCreated",
            "LocalUpdated",
            "OwnedById",
            "UpdatedById",
            "EntityType");

        // Properties without an explicit JsonProperty name are written in camelCase.
        ignoreNonTemplateResolver.NamingStrategy = new CamelCaseNamingStrategy();

        var serializerSettings = GetSerializerSettings(ignoreNonTemplateResolver);

        return serializerSettings;
    }

    /// <summary>
    /// Validates the current template by converting to templates via the dictionary cache
    /// and the project template database.
    /// </summary>
    public async Task ValidateTemplate(IDebugLogger logger)
    {
        // Any failure, whether in building the cache or in loading into the database, is traced
        // and rethrown as InvalidTemplateException.
        try
        {
            var cache = new ProjectTemplateCache(this);
            logger.Debug("Template can be converted to a valid dictionary cache");

            // The database load runs only when there is at least one form. A template without
            // forms is validated by the cache step alone.
            if (cache.FormDictionary.Count > 0)
            {
                var database = new ProjectTemplateDatabase(string.Empty, logger);
                await database.LoadProjectTemplate(this);
            }
        }
        catch (Exception exc)
        {
            Trace.WriteLine("Template failed to validate: " + exc, "ERROR");
            throw new InvalidTemplateException("Failed to validate template", exc);
        }
    }
}
