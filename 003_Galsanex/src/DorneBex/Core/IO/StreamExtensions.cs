using System.IO;
using System.Threading.Tasks;

namespace DorneBex.Core.IO
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Writes the rest of the stream to the file. An existing file is replaced only with
        /// <paramref name="overwrite"/>; otherwise the copy throws an IOException.
        /// </summary>
        public static async Task CopyToAsync(this Stream stream, FilePath destination, bool overwrite)
        {
            await using var file = new FileStream(destination.FullPath, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write);
            await stream.CopyToAsync(file).ConfigureAwait(false);
        }
    }
}
