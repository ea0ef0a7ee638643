using System;
using System.IO;

namespace DorneBex.Core.IO
{
    /// <summary>
    /// A new empty directory under the system temp folder, deleted with its contents on dispose.
    /// </summary>
    public sealed class TempDirectory : IDisposable
    {
        private TempDirectory(DirectoryPath directory)
        {
            Directory = directory;
        }

        public DirectoryPath Directory { get; }

        public static TempDirectory Create()
        {
            var directory = new DirectoryPath(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            directory.Create();
            return new TempDirectory(directory);
        }

        /// <summary>A file of a new random name with the given extension (".shp") in this directory.</summary>
        public FilePath GetFile(string extension) => Directory.CombineWithFilePath(Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + extension);

        public void Dispose()
        {
            try
            {
                if (Directory.Exists)
                    Directory.Delete(true);
            }
            catch (IOException)
            {
                // a file still open in the folder keeps it; the system temp cleanup removes it later
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
