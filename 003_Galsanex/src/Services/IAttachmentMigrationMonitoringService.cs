using DorneBex.DataSync;
namespace Galsanex.Services;

public interface IAttachmentMigrationMonitoringService
{
    /// <summary>
    /// Completes once migration finishes or the user dismisses the banner.
    /// </summary>
    Task PollForMigrationUpdates(LocalStorageInfo storageInfo);
}
