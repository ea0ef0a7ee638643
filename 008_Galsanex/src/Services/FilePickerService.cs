/*
 * Base for platform file pickers. Output locations are not chosen by the user but built inside a
 * fresh temporary directory, and subclasses implement PickFile. Subclasses can use
 * FileMatchesFilters and CanSelectFile to vet chosen names, which rejects loose .shp files with an
 * error message.
 */
using AsyncAwaitBestPractices;
using Mvvm.Core.Notification;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using LorroMex.IO; using DorneBex.Core.IO;
namespace Galsanex.Services
{
    public abstract class FilePickerService : IFilePickerService
    {
        protected FilePickerService(IApplication application)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
        }

        protected IApplication Application { get; }

        public Task<DirectoryPath> SelectDirectory(string suggestedDirectoryName)
        {
            // Each call creates a new temporary directory. With a suggested name such as "export",
            // the result is that name combined under the directory; otherwise it is the directory
            // itself.
            var tempDirectory = TempDirectory.Create();
            var directory = tempDirectory.Directory;

            if (!string.IsNullOrEmpty(suggestedDirectoryName))
            {
                directory = tempDirectory.Directory.Combine(suggestedDirectoryName);
            }

            return Task.FromResult(directory);
        }

        public Task<FilePath> SelectOutputFile(
            string suggestedFileName, params FilePickerFilter[] filters)
        {
            var tempDirectory = TempDirectory.Create();
            // Only the first filter and its first extension matter. A missing filter or an empty
            // extension yields a null path rather than an error.
            var defaultFilter = filters.FirstOrDefault();

            if (defaultFilter == null)
            {
                return Task.FromResult<FilePath>(null);
            }

            var extension = defaultFilter.Extensions.FirstOrDefault();

            if (string.IsNullOrEmpty(extension))
            {
                return Task.FromResult<FilePath>(null);
            }

            // With suggested name "survey" and extension "csv", the path is survey.csv in the
            // temporary directory. With no name, ".csv" is passed to GetFile.
            var path = string.IsNullOrEmpty(suggestedFileName)
                ? tempDirectory.GetFile("." + extension)
                : tempDirectory.Directory.CombineWithFilePath(suggestedFileName + "." + extension);

            // A path matching the shapefile filter is given a .zip extension instead, so
            // survey.shp becomes survey.zip.
            if (FilePickerFilter.Shp.MatchesExtension(path))
            {
                path = path.WithExtension(".zip");
            }

            return Task.FromResult(path);
        }

        protected static bool FileMatchesFilters(string fileName, params FilePickerFilter[] filters)
        {
            // A null or empty filter list accepts every file name.
            if (filters == null || filters.Length < 1)
            {
                return true;
            }

            return FilePickerFilter.MatchesAnyExtension(fileName, filters);
        }

        protected virtual bool CanSelectFile(string fileName)
        {
            // The error is shown fire-and-forget, so false is returned without waiting for the
            // user to dismiss the message.
            if (new FilePath(fileName).HasExtension("shp"))
            {
                UserNotification.ShowError(
                    StringResources.LooseShapefileMessage,
                    string.Empty).SafeFireAndForget();

                return false;
            }

            return true;
        }

        public abstract Task<FilePath> PickFile(string pickerTitle, params FilePickerFilter[] filters);
    }
}
