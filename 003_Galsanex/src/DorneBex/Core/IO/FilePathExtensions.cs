using System.IO;
using System.Threading.Tasks;

namespace DorneBex.Core.IO
{
    public static class FilePathExtensions
    {
        /// <summary>
        /// Moves the file into <paramref name="directory"/> under <paramref name="nameWithoutExtension"/>,
        /// keeping its extension, and returns the new path.
        /// </summary>
        public static async Task<FilePath> MoveToAsync(this FilePath file, DirectoryPath directory, string nameWithoutExtension)
        {
            var destination = directory.CombineWithFilePath(nameWithoutExtension + file.Extension);
            await Task.Run(() => File.Move(file.FullPath, destination.FullPath)).ConfigureAwait(false);
            return destination;
        }

        /// <summary>
        /// Copies the file to <paramref name="destination"/>, which must not exist yet.
        /// </summary>
        public static async Task CopyToAsync(this FilePath file, FilePath destination)
        {
            await using var source = File.OpenRead(file.FullPath);
            await source.CopyToAsync(destination, false).ConfigureAwait(false);
        }
    }
}
