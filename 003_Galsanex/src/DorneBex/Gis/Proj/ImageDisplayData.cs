using System;
using System.IO;

namespace DorneBex.Gis.Proj
{
    /// <summary>
    /// The decoded data of an image shown with a record; the editor disposes it when the record's
    /// images are cleared.
    /// </summary>
    public sealed class ImageDisplayData : IDisposable
    {
        public ImageDisplayData(Stream data)
        {
            Data = data;
        }

        public Stream Data { get; }

        public void Dispose()
        {
            Data.Dispose();
        }
    }
}
