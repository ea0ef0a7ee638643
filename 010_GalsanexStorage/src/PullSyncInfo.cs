namespace Galsanex.Storage;

/// <summary>
/// Represents the items that need to be pulled or pushed from a server.
/// </summary>
/// <param name="totalPending">Total number of items pending sync.</param>
/// <param name="localChangeCount">Count of the local changes to indicate a push to server.</param>
internal readonly struct PullSyncInfo(long totalPending, int localChangeCount)
{
    /// <summary>
    /// Total number of items to be pulled from the server.
    /// </summary>
    public long TotalPending { get; } = totalPending;

    /// <summary>
    /// Total number of local changes pending being pushed to the server.
    /// </summary>
    public int LocalChangeCount { get; } = localChangeCount;
}
