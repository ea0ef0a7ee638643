/*
 * Looks up a stream provider by its stream type string.
 */
namespace NetTopologySuite.IO.Streams
{
    public interface IStreamProviderRegistry
    {
        IStreamProvider this[string streamType] { get; }
    }
}
