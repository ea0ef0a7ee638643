#nullable disable
using System;

namespace Galsanex.Wpf.Services.VectorTileCreation
{
    /// <param name="fileName">The full path of the file being converted.</param>
    public class FileConversionInProgressException(string fileName) : InvalidOperationException
    {
        /// <summary>
        /// Set from the constructor argument; init still lets an object initializer replace it.
        /// </summary>
        public string FileName { get; init; } = fileName;
    }
}
