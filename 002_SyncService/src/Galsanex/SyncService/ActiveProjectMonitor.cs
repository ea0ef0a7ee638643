/*
 * Watches a JSON file listing active project ids and cancels the token of any registered
 * background sync whose project appears there. When the mutex reports the process start, it
 * cancels every registered sync. MonitorSynchronizingProject registers a sync and StopMonitoring
 * removes one; each registration or removal rewrites a .sync.json beside the watched file with the
 * registered ids, and Dispose deletes that file. Instances come from Create, which reads the file
 * once before returning. The watched path comes from the command line, and without it nothing is
 * watched.
 */
using System.IO;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GARRINIX;

namespace Galsanex.SyncService;

public class ActiveProjectMonitor : IDisposable
{
    private readonly ILogger _logger;
    private readonly CancellationToken _token;
    private readonly ApplicationMutex _mutex;
    private readonly FileSystemWatcher? _watcher;
    private string[] _activeProjectIds = [];
    /// <summary>
    /// Maps each project id to the cancellation source of its running sync; the keys are what gets
    /// written to the sync file.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _projectSyncTokens = new();
    private readonly string _backgroundSyncPath = string.Empty;
    /// <summary>
    /// Serializes writes of the sync file so concurrent register and unregister calls don't
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    void OnGalsanexProcessStarted(object? sender, EventArgs e)
    {
        if (_projectSyncTokens.IsEmpty)
            return;

        // Stop all running background syncs
        _logger.LogInformation("Galsanex process started, cancelling all background syncs");
        // Snapshots and clears before cancelling, so later StopMonitoring calls for these ids find
        // nothing to remove and don't rewrite the file.
        var toCancel = _projectSyncTokens.ToArray();
        _projectSyncTokens.Clear();
        foreach (var kvp in toCancel)
        {
            _logger.LogWarning("Cancelling sync for project {0} now that Galsanex has started", kvp.Key);
            kvp.Value.Cancel();
        }
    }

    public async void MonitorSynchronizingProject(string projectId, CancellationTokenSource token)
    {
        // Registering an id again replaces its earlier source.
        _projectSyncTokens[projectId] = token;
        await UpdateBackgroundSyncProjectsFile();
        _logger.LogTrace("Monitoring sync for project {0}", projectId);
    }

    public async Task StopMonitoring(string projectId)
    {
        if (_projectSyncTokens.TryRemove(projectId, out _))
        {
            await UpdateBackgroundSyncProjectsFile();
            _logger.LogTrace("No longer monitoring {0}", projectId);
        }
    }

    async Task UpdateBackgroundSyncProjectsFile()
    {
        try
        {
            // Acquire the lock, with a deadlock timeout
            await _lock.WaitAsync(10000, _token);
            try
            {
                await File.WriteAllTextAsync(_backgroundSyncPath, JsonConvert.SerializeObject(_projectSyncTokens.Keys.ToArray()), _token);
            }
            finally
            {
                // Release the lock
                _lock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update background sync projects file");
        }
    }

    ActiveProjectMonitor(ILogger logger, CancellationToken token, ApplicationMutex mutex)
    {
        _logger = logger;
        _token = token;
        _mutex = mutex;
        var activeProjectIdFilepath = CommandLineArgs.Current?.ActiveProjectIdFilepath;
        // Without a path no watcher is created and the sync file path stays empty.
        if (activeProjectIdFilepath == null)
        {
            _logger.LogWarning("No active project ID path so cannot monitor for sync cancellation");
            return;
        }
        var activeProjectIdFilepathDir = Path.GetDirectoryName(activeProjectIdFilepath)!;
        var activeProjectIdFilename = Path.GetFileName(activeProjectIdFilepath);

        // Use the same directory to place the synchronizing project IDs
        _backgroundSyncPath = Path.Combine(activeProjectIdFilepathDir, ".sync.json");

        _logger.LogDebug("Monitoring {0} {1}", activeProjectIdFilepathDir, activeProjectIdFilename);
        _watcher = new FileSystemWatcher
        {
            Path = activeProjectIdFilepathDir,
            Filter = activeProjectIdFilename,
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName
        };
        _watcher.Created += OnActiveProjectFileUpdated;
        _watcher.Changed += OnActiveProjectFileUpdated;
        _watcher.Deleted += OnActiveProjectFileUpdated;
        _watcher.EnableRaisingEvents = true;

        // Monitor for the start of the Galsanex process
        _mutex.GalsanexProcessStarted += OnGalsanexProcessStarted;
    }

    /// <summary>
    ///  Friendly accessor for the current active project ID. May be changed by an outside monitor.
    /// </summary>
    public IReadOnlyList<string> ActiveProjectIds
    {
        get => _activeProjectIds;
        private set
        {
            // Unchanged lists are ignored: going from ["a","b"] to ["a","b"] raises nothing, while
            // ["a"] stores a copy and runs the change handler.
            if (ReferenceEquals(_activeProjectIds, value) || _activeProjectIds.SequenceEqual(value))
                return;
            _activeProjectIds = value.ToArray();
            OnActiveProjectIdChanged(_activeProjectIds);
        }
    }

    void OnActiveProjectIdChanged(string[] values)
    {
        _logger.LogInformation("Active project IDs changed: {0}", values.LastOrDefault());
        foreach (var projectId in values)
        {
            // A cancelled source stays registered until StopMonitoring is called for it.
            if (_projectSyncTokens.TryGetValue(projectId, out var token))
            {
                _logger.LogWarning("Cancelling sync for project {0} now that it's the active project", projectId);
                token.Cancel();
            }
        }
    }

    public static async Task<ActiveProjectMonitor> Create(ILogger logger, CancellationToken token, ApplicationMutex mutex)
    {
        var c = new ActiveProjectMonitor(logger, token, mutex);
        await c.Initialize();
        logger.Log(
            c.ActiveProjectIds.Count == 0 ? LogLevel.Debug : LogLevel.Information,
            "Initialized active project monitor. Active project: {0}",
            c.ActiveProjectIds.LastOrDefault()
        );
        return c;
    }

    async Task Initialize()
    {
        // The new list is compared with the initial empty array, so an empty or missing file
        // raises no change at start.
        ActiveProjectIds = await GetActiveProjectIds();
    }

    private async void OnActiveProjectFileUpdated(object sender, FileSystemEventArgs e)
    {
        try
        {
            // Any exception, including malformed JSON, is logged here because an async void
            // handler has no caller to receive it.
            await InvalidateActiveProjectId();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to invalidate active project ids");
        }
    }

    async Task InvalidateActiveProjectId(bool retry = false)
    {
        try
        {
            ActiveProjectIds = await GetActiveProjectIds();
        }
        catch (IOException ex)
        {
            // An IOException, such as the file still being held by its writer, gets one retry
            // after 15 ms; a second failure is logged and the old ids are kept.
            if (retry)
            {
                _logger.LogError("Failed to invalidate active project ids");
                return;
            }

            _logger.LogWarning(ex, "Failed to invalidate active project ids. Retrying...");
            await Task.Delay(15, _token);
            await InvalidateActiveProjectId(true);
        }
    }

    async Task<string[]> GetActiveProjectIds()
    {
        var acpIdPath = CommandLineArgs.Current?.ActiveProjectIdFilepath!;
        string? json = null;
        if (acpIdPath != null && File.Exists(acpIdPath))
            json = await File.ReadAllTextAsync(acpIdPath, _token);

        // A missing file and a JSON null both yield an empty list.
        return json == null ? [] : JsonConvert.DeserializeObject<string[]>(json!) ?? [];
    }

    public void Dispose()
    {
        try
        {
            // Removing the sync file leaves no list of registered syncs behind; a failure is
            // logged and disposal continues.
            File.Delete(_backgroundSyncPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to cleanup sync file");
        }

        _lock.Dispose();

        _watcher?.TryDispose();

        _mutex.GalsanexProcessStarted -= OnGalsanexProcessStarted;

        _logger.LogTrace("Disposed active project monitor");
    }
}
