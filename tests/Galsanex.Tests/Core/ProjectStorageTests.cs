using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.DataSync.Template;
using GARRINIX.CoordinateSystems;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Template;
using Galsanex.Tests.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Xunit;

namespace Galsanex.Tests.Core;

/// <summary>
/// The project storage's own settings (vertical datum, geoid model), the wrapper that follows the
/// project manager's active storage, and the project folders' cloud changes.
/// </summary>
public class ProjectStorageTests
{
    [Fact]
    public async Task A_project_keeps_its_vertical_datum_and_geoid_model_when_reopened()
    {
        using var temp = new TempProject();
        using (var storage = new ProjectStorage(null!, null!, NullLogger.Instance))
        {
            await storage.Create(temp.Info(), temp.User);
            Assert.Equal(VerticalDatum.Legacy, storage.ProjectVerticalDatum);
            await storage.UpdateProjectVerticalDatumAsync(VerticalDatum.GeoidModel, new GeoidModelReference("g2018", "GEOID18"));
            storage.Close();
        }

        using var reopened = new ProjectStorage(null!, null!, NullLogger.Instance);
        await reopened.Open(temp.Info(), temp.User);
        Assert.Equal(VerticalDatum.GeoidModel, reopened.ProjectVerticalDatum);
        Assert.Equal("g2018", reopened.ProjectGeoidModel.Id);
        Assert.Equal("GEOID18", reopened.ProjectGeoidModel.Name);
        reopened.Close();
    }

    [Fact]
    public async Task Subscriptions_made_once_on_the_wrapper_follow_the_active_project()
    {
        using var temp = new TempProject();
        using var first = new ProjectStorage(null!, null!, NullLogger.Instance);
        using var second = new ProjectStorage(null!, null!, NullLogger.Instance);
        await first.Create(temp.Info("first"), temp.User);
        await second.Create(temp.Info("second"), temp.User);
        var manager = new SwitchingProjectManager { ActiveStorage = first };

        var wrapper = ProjectStorageWrapper.Get(manager, null!);
        Assert.Same(wrapper, ProjectStorageWrapper.Get(manager, null!));
        var changed = new List<object>();
        var initialized = 0;
        wrapper.DataChanged += (_, e) => changed.Add(e.DataObjects[0]);
        wrapper.Initialized += (_, _) => initialized++;

        var beforeSwitch = new RecordType("Tree", 3, "#00FF00");
        await first.Insert(beforeSwitch);
        await manager.SwitchTo(second);
        var afterSwitch = new RecordType("Pole", 4, "#FF0000");
        await second.Insert(afterSwitch);
        await first.Insert(new RecordType("Old", 5, "#0000FF"));

        Assert.Equal(1, initialized);
        Assert.Equal(new object[] { beforeSwitch, afterSwitch }, changed);
        Assert.Equal(second.StorageInfo, wrapper.StorageInfo);
        wrapper.Dispose();
        first.Close();
        second.Close();
    }

    [Fact]
    public async Task A_folder_move_sends_no_project_the_user_may_only_view_to_the_cloud()
    {
        var viewed = new CloudStorageInfo("Survey", "sub-1", "p-1", "/Work/", Role.Viewer);
        var registry = UserAccessServiceTests.Fake<IProjectRegistry>.Create(new()
        {
            [nameof(IProjectRegistry.GetAvailableProjectsStorageInfo)] = Task.FromResult(new List<LocalStorageInfo> { viewed }),
        });
        var cloud = new RecordingCloudFolders();
        // The refusal is acknowledged with a tap on its only button.
        EventHandler<NotificationEventArgs<UserNotification>> tap = (_, e) => e.Notification.Actions[0].Command.Execute(null);
        NotificationHub.UserNotificationRequest += tap;
        try
        {
            await new ProjectFolderManager(cloud, registry, UserAccessServiceTests.Fake<IProjectManager>.Create(), NullLogger.Instance).MoveFolder("/Work/", "/Archive/");
        }
        finally
        {
            NotificationHub.UserNotificationRequest -= tap;
        }

        Assert.Empty(cloud.Sent);
    }

    private sealed class RecordingCloudFolders : ICloudProjectFolderManager
    {
        public List<string> Sent { get; } = [];
        public Task UpdateFolder(string oldPath, string newPath, IReadOnlyList<string> projectIds, bool isRename) { Sent.AddRange(projectIds); return Task.CompletedTask; }
        public Task DeleteFolder(string folderPath, IReadOnlyList<string> projectIds) { Sent.AddRange(projectIds); return Task.CompletedTask; }
    }

    /// <summary>
    /// Switches projects the way ProjectManager.SetActiveProject announces it: Changing, the switch,
    /// then Initialized.
    /// </summary>
    private sealed class SwitchingProjectManager : IProjectManager
    {
        public IProjectStorage? ActiveStorage { get; set; }

        public async Task SwitchTo(IProjectStorage storage)
        {
            await ActiveStorageChanging.InvokeAsync(this, new LocalStorageInfoEventArgs(storage.StorageInfo));
            ActiveStorage = storage;
            ActiveStorageChanged?.Invoke(this, EventArgs.Empty);
            await ActiveStorageInitialized.InvokeAsync(this, new LocalStorageInfoEventArgs(storage.StorageInfo));
        }

        public event EventHandler? ActiveStorageChanged;
        public event EventHandler<LocalStorageInfoEventArgs>? ActiveStorageChanging;
        public event EventHandler<LocalStorageInfoEventArgs>? ActiveStorageInitialized;

        public LocalStorageInfo? ActiveStorageInfo => ActiveStorage?.StorageInfo;
        public IReadOnlyCollection<LocalStorageInfo> OpenedProjects => throw new NotSupportedException();
        public Task<LocalStorageInfo> CreateProjectFromTemplateAsync(string projectName, string subscriptionId, bool isOffline, ProjectTemplate template, string folderPath, bool isMasterTemplate = false, string masterTemplateProjectId = null) => throw new NotSupportedException();
        public Task<LocalStorageInfo> CreateCloudProjectFromImportAsync(string projectId, string projectName, string color, int? icon, string virtualFolderPath, string oldTenantId = "") => throw new NotSupportedException();
        public Task ChangeProjectSubscriptionAsync(LocalStorageInfo info, string subscriptionId) => throw new NotSupportedException();
        public Task<IProjectStorage> OpenBackgroundProject(LocalStorageInfo info) => throw new NotSupportedException();
        public Task<IProjectStorage> SetActiveProject(LocalStorageInfo info) => throw new NotSupportedException();
        public Task CloseActiveProject(bool waitForClose = false) => throw new NotSupportedException();
        public Task WaitForProjectCloseAsync(LocalStorageInfo storageInfo) => throw new NotSupportedException();
        public void ResetSyncAuthBreaker(LocalStorageInfo info) => throw new NotSupportedException();
        public void ReportSyncAuthBreakerState(LocalStorageInfo info) => throw new NotSupportedException();
        public Task CloseBackgroundProject(LocalStorageInfo info) => throw new NotSupportedException();
        public Task<LocalStorageInfo> DownloadCloudProjectAsync(CloudStorageInfo cloudInfo) => throw new NotSupportedException();
        public Task<ProjectResetResult> ResetProjectFromCloudAsync(LocalStorageInfo storageInfo, IProgressNotifier? progress = null) => throw new NotSupportedException();
        public Task<LocalStorageInfo> RenameProject(LocalStorageInfo storageInfo, string newName) => throw new NotSupportedException();
        public Task<LocalStorageInfo> UpdateProjectLocation(LocalStorageInfo storageInfo, double latitude, double longitude) => throw new NotSupportedException();
        public Task DeleteProject(LocalStorageInfo storageInfo, bool promptCloudDeletion) => throw new NotSupportedException();
    }
}
