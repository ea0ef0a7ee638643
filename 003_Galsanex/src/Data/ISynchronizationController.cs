/*
 * Defines how the cache is kept, with Standard as the zero default, and the contract of a sync
 * controller. The controller is IDisposable, so its owner must dispose it.
 */
namespace Galsanex.Data;

public enum CacheBehavior
{
    Standard,
    KeepUnsynchronizedOnly,
}

public interface ISynchronizationController : IDisposable
{
    int SynchronizationInterval { get; }
    bool SyncInProgress { get; }
    Task ManualSync(Galsanex.Storage.ISynchronizableDataStorage storage);
    Task SynchronizeAsync();
}
