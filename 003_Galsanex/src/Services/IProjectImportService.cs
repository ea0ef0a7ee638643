/*
 * Imports projects and templates from files, and pushes local projects to the cloud. The silent
 * variant accepts an optional folder path that is null by default. Each project call returns
 * LocalStorageInfo, while a template import returns a TemplateDescriptor.
 */
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;

namespace Galsanex.Services;

public interface IProjectImportService
{
    /// <summary>
    /// The IProjectContext here offers StartImport for a file.
    /// </summary>
    IProjectContext ActiveProject { get; }

    Task<LocalStorageInfo> ImportProjectFromFile(FilePath filePath);
    Task<LocalStorageInfo> SilentImportProjectFromFile(FilePath filePath, string? projectFolderPath = null);
    Task<TemplateDescriptor> ImportTemplateFromFile(FilePath filePath);
    Task<LocalStorageInfo> ImportProjectToCloud(LocalStorageInfo info, string oldTenantId = "");
}
