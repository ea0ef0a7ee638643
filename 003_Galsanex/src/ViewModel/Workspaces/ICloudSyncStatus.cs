/*
 * Marks a view model that exposes a cloud sync status view model.
 */
namespace Galsanex.ViewModel.Workspaces;

public interface ICloudSyncStatus
{
    CloudSyncStatusViewModel SyncStatus { get; }
}
