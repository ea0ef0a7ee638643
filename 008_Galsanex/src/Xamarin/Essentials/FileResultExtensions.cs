namespace Xamarin.Essentials
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using LorroMex.IO; using DorneBex.Core.IO;

    /// <summary>
    /// Extensions for intereacting with the <see cref="FileResult"/> object.
    /// </summary>
    public static class FileResultExtensions
    {
        /// <summary>
        /// Resolved once, when the type is first used. Every copy lands in its own random subfolder
        /// under here, so two results with the same file name never collide.
        /// </summary>
        private static readonly DirectoryPath FileResultCacheDirectory = new DirectoryPath(FileSystem.CacheDirectory).Combine("file-results");

        /// <summary>
        /// Gets the file path of the file result object.
        /// </summary>
        /// <param name="fileResult">The input file to look for.</param>
        /// <returns>The <see cref="FilePath"/> to the file result.</returns>
        public static Task<FilePath> GetFilePath(this FileResult fileResult) =>
            GetFilePath(fileResult, fileResult.FileName);

        /// <summary>
        /// Gets the file path of the file result object.
        /// </summary>
        /// <param name="fileResult">The input file to look for.</param>
        /// <param name="fileName">The output file name of the resultant file path.</param>
        /// <returns>The <see cref="FilePath"/> to the file result.</returns>
        public static Task<FilePath> GetFilePath(this FileResult fileResult, string fileName) =>
            GetFilePath(fileResult.OpenReadAsync, fileName);

        /// <summary>
        /// Gets the file path of the file result object.
        /// </summary>
        /// <param name="openReadAsync">The method to invoke to get the file path of the object.</param>
        /// <param name="fileName">The output file name of the resultant file path.</param>
        /// <returns>The <see cref="FilePath"/> to the file result.</returns>
        public static async Task<FilePath> GetFilePath(Func<Task<Stream>> openReadAsync, string fileName)
        {
            // generate the new local path to move the original file to
            var outputFilePath =
                FileResultCacheDirectory
                    .Combine(Path.GetRandomFileName())
                    .CombineWithFilePath(fileName);

            // ensure the output directory exists
            outputFilePath.Parent.Touch();

            // start both streams just after each other
            using var photoStream = await openReadAsync().ConfigureAwait(false);
            // Both using declarations dispose at method exit, so the copy is flushed and closed
            // before the caller gets the path. FileShare.None keeps other handles off the file
            // while it is written. FileMode.Create would overwrite an existing file, but each call
            // writes into its own randomly named folder.
            using var outputStream = new FileStream(
                        outputFilePath,
                        FileMode.Create,
                        FileAccess.ReadWrite,
                        FileShare.None);

            // copy the photo data to the new stream
            await photoStream.CopyToAsync(outputStream).ConfigureAwait(false);

            // return the local path
            return outputFilePath;
        }
    }
}
