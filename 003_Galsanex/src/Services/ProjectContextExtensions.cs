/*
 * Extension methods that start a project import from a shared file. A shapefile with a local URI
 * path is imported in place, beside its companion files. Any other file is copied from its stream
 * into a temporary folder before the import starts.
 */
using System.IO;

using DorneBex.Core.IO;

namespace Galsanex.Services;

public static class ProjectContextExtensions
{
    public static async Task StartImport(this IProjectContext projectContext, SharedFile sharedFile)
    {
        if (Path.GetExtension(sharedFile.FileName)?.ToLowerInvariant() == ".shp" && sharedFile.Uri?.LocalPath != null)
        {
            await projectContext.StartImport(new FilePath(sharedFile.Uri.LocalPath)).ConfigureAwait(false);
            return;
        }

        await projectContext.StartImport(sharedFile.FileName, sharedFile.Stream);
    }

    public static async Task StartImport(this IProjectContext projectContext, string name, Stream stream)
    {
        using var tempFolder = TempDirectory.Create();
        var destination = tempFolder.Directory.CombineWithFilePath(Path.GetFileName(name));
        // The write stream is closed before the import starts. The import is awaited inside the
        // temp folder's using scope, so the copy exists for the whole import.
        using (var stream1 = new FileStream(destination, FileMode.Create, FileAccess.Write))
        {
            await stream.CopyToAsync(stream1);
            await stream1.FlushAsync().ConfigureAwait(false);
        }

        await projectContext.StartImport(destination).ConfigureAwait(false);
    }
}
