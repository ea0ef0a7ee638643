using System.Collections.Generic;
using System.Linq;
using Galsanex.Storage.Model;

namespace Galsanex.Storage.Template;

/// <summary>
/// The record types, traits and record type traits of a template by id; building it fails on
/// duplicate ids or on record type traits that reference what the template does not hold.
/// </summary>
public class ProjectTemplateCache
{
    public ProjectTemplateCache(ProjectTemplate template)
    {
        FormDictionary = (template.Forms ?? new List<RecordType>()).ToDictionary(f => f.Id);
        TraitDictionary = (template.Traits ?? new List<Trait>()).ToDictionary(t => t.Id);
        FormTraitDictionary = (template.FormTraits ?? new List<RecordTypeTrait>()).ToDictionary(t => t.Id);
        foreach (var formTrait in FormTraitDictionary.Values)
        {
            if (!FormDictionary.ContainsKey(formTrait.RecordTypeId) || !TraitDictionary.ContainsKey(formTrait.TraitId))
            {
                throw new InvalidTemplateException($"Record type trait {formTrait.Id} references a record type or trait the template does not hold");
            }
        }
    }

    public IReadOnlyDictionary<string, RecordType> FormDictionary { get; }

    public IReadOnlyDictionary<string, Trait> TraitDictionary { get; }

    public IReadOnlyDictionary<string, RecordTypeTrait> FormTraitDictionary { get; }
}

/// <summary>
/// A project storage that holds a template: created from it in a file (a temporary one when no path is given).
/// </summary>
public class ProjectTemplateDatabase : DataStorage
{
    private readonly string _filepath;

    public ProjectTemplateDatabase(string filepath, IDebugLogger logger) : base(logger)
    {
        _filepath = string.IsNullOrEmpty(filepath) || !Path.IsPathRooted(filepath)
            ? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + (string.IsNullOrEmpty(filepath) ? "template.db" : filepath))
            : filepath;
    }

    /// <summary>
    /// Creates the storage from <paramref name="template"/>.
    /// </summary>
    public async Task LoadProjectTemplate(ProjectTemplate template)
    {
        var user = ProjectUser.LocalUser;
        var info = new LocalStorageInfo(template.TemplateInfo?.Name, LocalStorageInfo.UnlicensedSubscriptionId, Model.Helpers.GalsanexId.New(), true, _filepath, user.Id,
            template.TemplateInfo?.Color, template.TemplateInfo?.Icon) { Srid = template.Srid };
        await Create(info, user, template);
    }

    public override void Close()
    {
        base.Close();
        if (File.Exists(_filepath) && _filepath.StartsWith(Path.GetTempPath()))
        {
            File.Delete(_filepath);
        }
    }
}
