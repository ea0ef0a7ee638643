/*
 * Registry of known projects. Local projects sit in a dictionary keyed by string, and cloud
 * projects are kept in a cached list that FetchAvailableCloudProjects refreshes by an awaited
 * call. Entries are added, replaced or removed by id, and file names and paths are derived from a
 * project's name and id.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using Galsanex.Subscription;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using Galsanex.Model;

namespace Galsanex.Services;

public interface IProjectRegistry
{
    IReadOnlyList<CloudStorageInfo> CachedCloudProjects { get; }
    IReadOnlyDictionary<string, LocalStorageInfo> Projects { get; }
    Task<IReadOnlyList<CloudStorageInfo>> FetchAvailableCloudProjects();
    /// <summary>
    /// getUnregisteredProjects widens the result, and forceRefresh, false by default, asks for
    /// fresh data.
    /// </summary>
    Task<List<LocalStorageInfo>> GetAvailableProjectsStorageInfo(bool getUnregisteredProjects, bool forceRefresh = false);
    /// <summary>
    /// updateCloud defaults to true, so a caller must pass false explicitly to leave the cloud out.
    /// </summary>
    Task AddOrReplaceStorageInfo(LocalStorageInfo localStorageInfo, bool updateCloud = true);

    Task RemoveProject(string id);

    /// <summary>
    /// Synchronous and name-only, unlike GetProjectFilePath, which also needs the id and is
    /// awaited.
    /// </summary>
    string GetProjectFileName(string projectName);

    Task<string> GetProjectFilePath(string projectId, string projectName);
    Task<string> GetProjectDirectory(string projectId);
}
