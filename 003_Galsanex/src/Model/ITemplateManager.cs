/*
 * Template handling on top of ITemplateStorage. A template is loaded either from a ProjectTemplate
 * or from LocalStorageInfo, which returns one, and IsDataStorageActive and CloseActiveTemplate
 * cover the active template's lifetime.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;

namespace Galsanex.Model;

public interface ITemplateManager : ITemplateStorage
{
    Task Load(ProjectTemplate template);
    Task<ProjectTemplate> Load(LocalStorageInfo storageInfo);
    bool IsDataStorageActive { get; }

    Task UpdateTemplateInfo(TemplateInfo templateInfo);
    void CloseActiveTemplate();
}
