/*
 * Abstraction for polling a project's attachment migration and reporting its progress.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
namespace Galsanex.Services;

public interface IAttachmentMigrationMonitoringService
{
    Task PollForMigrationUpdates(LocalStorageInfo storageInfo);
}
