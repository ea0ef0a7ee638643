/*
 * Opens read or write streams, optionally truncating on write, and reports the stream kind and
 * whether the underlying stream is read-only.
 */
using System.IO;

namespace NetTopologySuite.IO.Streams
{
    public interface IStreamProvider
    {
        bool UnderlyingStreamIsReadonly { get; }

        Stream OpenRead();

        Stream OpenWrite(bool truncate);

        string Kind { get; }
    }
}
