/*
 * Extension methods that import a project or template into local storage from a shared file or a
 * stream. A project is imported from a path when one is available. That applies to a shapefile
 * with a local URI path, or to a readable, seekable FileStream whose file exists. Otherwise the
 * stream is copied into a temporary folder and that copy is imported. Templates always go through
 * the temporary copy.
 */
using System.IO;

using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;

namespace Galsanex.Services;

public static class ProjectImportServiceExtensions
{
    public static async Task<LocalStorageInfo> ImportProjectFromStream(this IProjectImportService projectImportService, SharedFile sharedFile)
    {
        if (Path.GetExtension(sharedFile.FileName)?.ToLowerInvariant() == ".shp" && sharedFile.Uri?.LocalPath != null)
        {
            return await projectImportService.ImportProjectFromFile(new FilePath(sharedFile.Uri.LocalPath)).ConfigureAwait(false);
        }

        return await projectImportService.ImportProjectFromStream(sharedFile.FileName, sharedFile.Stream).ConfigureAwait(false);
    }

    public static async Task<LocalStorageInfo> ImportProjectFromStream(this IProjectImportService projectImportService, string name, Stream stream)
    {
        // A FileStream opened on an existing file skips the copy entirely. A MemoryStream, or a
        // FileStream whose file has since been deleted, falls through to the temporary copy.
        if (stream is FileStream fs && fs.CanRead && fs.CanSeek && !string.IsNullOrEmpty(fs.Name) && File.Exists(fs.Name))
        {
            return await projectImportService.ImportProjectFromFile(new FilePath(fs.Name)).ConfigureAwait(false);
        }

        using var tempFolder = TempDirectory.Create();
        // Path.GetFileName strips any folders from the supplied name, so the copy keeps only its
        // file name and extension inside the temp folder.
        var destination = tempFolder.Directory.CombineWithFilePath(Path.GetFileName(name));
        using (var stream1 = new FileStream(destination, FileMode.Create, FileAccess.Write))
        {
            await stream.CopyToAsync(stream1);
            await stream1.FlushAsync().ConfigureAwait(false);
        }

        return await projectImportService.ImportProjectFromFile(destination).ConfigureAwait(false);
    }

    public static async Task<TemplateDescriptor> ImportTemplateFromStream(this IProjectImportService projectImportService, string name, Stream stream)
    {
        using var tempFolder = TempDirectory.Create();
        var destination = tempFolder.Directory.CombineWithFilePath(Path.GetFileName(name));
        using (var stream1 = new FileStream(destination, FileMode.Create, FileAccess.Write))
        {
            await stream.CopyToAsync(stream1);
            await stream1.FlushAsync().ConfigureAwait(false);
        }

        return await projectImportService.ImportTemplateFromFile(destination).ConfigureAwait(false);
    }
}
