namespace Galsanex.Services;

/// <summary>
/// Result of trying to start background sync.
/// </summary>
public enum BackgroundServiceState
{
    Unknown,
    /// <summary>
    /// Signifies that the background service could not
    /// be started.
    /// </summary>
    FailedToStart,

    /// <summary>
    /// Signifies that the background service started
    /// during this method
    /// </summary>
    Started,

    /// <summary>
    /// Signifies that the background service was already
    /// running.
    /// </summary>
    PreviouslyRunning,

    /// <summary>
    /// Signifies that the background service did not need
    /// to start because the cloud database is already up to
    /// date.
    /// </summary>
    Unnecessary
}
