/*
 * Asks for background sync to start and reports the result as a BackgroundServiceState.
 */
namespace Galsanex.Services;

public interface IBackgroundSyncMonitor
{
    Task<BackgroundServiceState> StartBackgroundSyncIfNeededAsync();
}
