/*
 * Keeps a separate background sync executable informed about which projects the desktop app has
 * open, using files in the current user's project databases directory. When the active storage
 * initializes or is about to change, the ids of the opened projects are written as a JSON array to
 * .active.json. Before a change, .sync.json in the same directory is polled until the outgoing
 * project's id no longer appears in it. StartBackgroundSyncIfNeededAsync launches the executable
 * hidden, passing it that file's path, and waits briefly for a process with the service name to
 * appear. DisposeAsync unhooks both events and deletes the last recorded active file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Licensing.Model.Interfaces;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Services;

namespace Galsanex.Wpf
{
    public class BackgroundSyncMonitor : IBackgroundSyncMonitor, IAsyncDisposable
    {
        /// <summary>
        /// Process.GetProcessesByName matches names without the .exe extension, which is why this
        /// differs from the executable constant.
        /// </summary>
        private const string SyncServiceAppName = "Galsanex.SyncService";
        private const string SyncServiceExecutable = "Galsanex.SyncService.exe";

        private readonly IProjectManager _projectManager;
        private readonly IAccountManager _accountManager;
        private readonly ProjectStorageWrapper _activeStorage;
        private readonly ILocations _locations;
        private readonly ILogger _logger;
        /// <summary>
        /// Set only when the executable is missing, and nothing here clears it, so every later
        /// start request returns FailedToStart at once.
        /// </summary>
        private bool _fatalError;
        private Process? _trayAppProcess;
        /// <summary>
        /// Path that DisposeAsync deletes; it is cleared when UpdateActiveProjectFile removes the
        /// file because no project is open.
        /// </summary>
        private string? _lastActiveFilePath;

        public IAppSettings Settings { get; }

        public BackgroundSyncMonitor(
            IAppSettings settings,
            IProjectManager projectManager,
            IAccountManager accountManager,
            ILocations locations,
            ILogger logger,
            IApplication app)
        {
            _projectManager = projectManager;
            _accountManager = accountManager;
            _locations = locations;
            _activeStorage = ProjectStorageWrapper.Get(_projectManager, app);
            _logger = logger;
            Settings = settings;

            // Subscribed here and removed in DisposeAsync, so both handlers fire for the whole
            // lifetime of the instance.
            _activeStorage.Initialized += OnActiveProjectChanged;
            _projectManager.ActiveStorageChanging += OnActiveProjectChanging;
        }

        /// <summary>
        /// Update the .active.json file list the being project being edited
        /// </summary>
        private async void OnActiveProjectChanging(object? sender, LocalStorageInfoEventArgs e)
        {
            // The outer catch only covers the file update. If writing .active.json throws, the
            // wait is skipped. The outgoing project's id is passed so it stays listed even when it
            // is not among OpenedProjects.
            await e.HandleAsync(async () =>
            {
                try
                {
                    await UpdateActiveProjectFile(e.Info.ProjectId);
                    try
                    {
                        await WaitForBackgroundSyncToStop(e);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to wait for background sync to complete");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to update active project file");
                }
            });
        }

        /// <summary>
        /// Monitors the background sync process and waits for it to stop processing for the current project.
        /// </summary>
        private async Task WaitForBackgroundSyncToStop(LocalStorageInfoEventArgs e)
        {
            string? filepath = await GetActiveProjectFilepath();
            string? dir = Path.GetDirectoryName(filepath);
            // Path.GetDirectoryName returns null for a root path; the method then waits 5 ms and
            // skips polling.
            if (dir == null)
            {
                await Task.Delay(5);
                return;
            }
            var activeProjectStatusFile = Path.Combine(dir, ".sync.json");
            var sw = Stopwatch.StartNew();
            var logged = false;
            do
            {
                // With no status file, nothing is being synced, so there is nothing to wait for.
                if (!File.Exists(activeProjectStatusFile))
                {
                    _logger.LogTrace("No background projects are being synchronized");
                    break;
                }

                string json = await File.ReadAllTextAsync(activeProjectStatusFile);
                // This is a plain substring test on the raw JSON, so any listed id that contains
                // this id also keeps the loop waiting.
                if (!json.Contains(e.Info.ProjectId))
                    break;

                _logger.LogDebug("Waiting for background sync to stop on project {0}", e.Info.ProjectId);
                logged = true;
                // The condition is checked after each 100 ms sleep, so the wait is capped at about
                // five seconds, roughly fifty reads of the file.
                await Task.Delay(100);
            }
            while (sw.ElapsedMilliseconds < 5000);

            // Logged only when at least one wait happened, so quick exits produce no information
            // message.
            if (logged)
            {
                _logger.LogInformation("Background sync stopped for project {0} after {1} ms", e.Info.ProjectId, sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// If the app closes, the Tray should be restarted since it is not monitoring anything while the app is closed.
        /// </summary>
        public async Task<BackgroundServiceState> StartBackgroundSyncIfNeededAsync()
        {
            if (_fatalError)
            {
                _logger.LogWarning("Fatal error prevented background sync service from starting");
                return BackgroundServiceState.FailedToStart;
            }

            if (IsBackgroundSyncServiceRunning())
                return BackgroundServiceState.PreviouslyRunning;

            // The running check comes before the behaviour check, so an already running service is
            // reported as PreviouslyRunning even when sync is not BackgroundService.
            if (Settings.SyncBehavior != CloudSyncBehavior.BackgroundService)
                return BackgroundServiceState.Unnecessary;

            return await StartBackgroundServiceApp();
        }

        private async Task<BackgroundServiceState> StartBackgroundServiceApp()
        {
            try
            {
                // The executable is expected in the same base directory as the running
                // application.
                string trayAppPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SyncServiceExecutable);

                if (!File.Exists(trayAppPath))
                {
                    _logger.LogError("Background service executable not found at: " + trayAppPath);
                    _fatalError = true;
                    return BackgroundServiceState.FailedToStart;
                }

                // Refreshes .active.json first so the service reads the current project list at
                // startup; the returned path becomes --active-prj-path.
                string? activeProjectPath = await UpdateActiveProjectFile(null);
                var startInfo = new ProcessStartInfo
                {
                    FileName = trayAppPath,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Paths and the URL are quoted because they may contain spaces. Without an active
                // account the user id after --user-id is empty.
                startInfo.Arguments = $"--user-data-path \"{_locations.LocalUserAppDataRoot}\" " +
                                      $"--user-id {_accountManager.ActiveAccount?.UserAccountId} " +
                                      $"--active-prj-path \"{activeProjectPath}\" " +
                                      $"--licensing-url \"{Settings.LicensingApiUrl}\" ";

                _logger.LogInformation("Launching background sync process");
                _trayAppProcess = Process.Start(startInfo);

                var time = Stopwatch.StartNew();
                // The loop ends when a process with the service name appears, when the launched
                // process exits, or after about four seconds. If Process.Start returned null, the
                // ?? false keeps it polling until the timeout.
                while (!IsBackgroundSyncServiceRunning() && !(_trayAppProcess?.HasExited ?? false))
                {
                    if (time.Elapsed.TotalSeconds > 4)
                    {
                        _logger.LogError("Failed to start background sync service: {0}", _trayAppProcess?.ExitCode);
                        break;
                    }
                    await Task.Delay(50).ConfigureAwait(false);
                }

                try
                {
                    // Re-checked because the loop may have ended on exit or timeout. Success
                    // depends on the process name, not on _trayAppProcess, so an instance started
                    // elsewhere also counts.
                    bool processRunning = IsBackgroundSyncServiceRunning();
                    if (processRunning)
                    {
                        _logger.LogInformation("Background service started successfully after {0} ms. Exited: {1}", time.ElapsedMilliseconds, _trayAppProcess?.HasExited);
                        return BackgroundServiceState.Started;
                    }

                    _logger.LogWarning("Background service process is not running. Exited: {2}", _trayAppProcess?.HasExited);
                    return BackgroundServiceState.FailedToStart;
                }
                finally
                {
                    // Runs on success and failure alike, recording the exit details whenever the
                    // launched process has already ended.
                    if (_trayAppProcess?.HasExited ?? false)
                        _logger.LogWarning("background service exit code: {0} time: {1}", _trayAppProcess!.ExitCode, _trayAppProcess.ExitTime);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to start background service: {ex.Message}");
                return BackgroundServiceState.FailedToStart;
            }
        }

        /// <summary>
        /// Fired whenever we're sure the database file has been initialized (created or overwritten)
        /// </summary>
        private void OnActiveProjectChanged(object? sender, EventArgs e)
        {
            // The task is not awaited, so the event handler returns before the file is written.
            UpdateActiveProjectFile(null).SafeFireAndForget(_logger);
        }

        /// <summary>
        /// Whenever the currently active project is changed, this file is updated so that the background service knows which project to monitor. (will be overwritten if there are changes)
        /// </summary>
        private async Task<string> UpdateActiveProjectFile(string? projectId = null)
        {
            // Recorded before writing, so DisposeAsync targets this path even if the write below
            // fails.
            var activeProjectPath = await GetActiveProjectFilepath();
            _lastActiveFilePath = activeProjectPath;
            // Defaults to the active storage's project id, which may be absent from
            // OpenedProjects.
            projectId ??= _activeStorage.StorageInfo?.ProjectId;
            var openedProjects = _projectManager.OpenedProjects
                .Select(p => p.ProjectId)
                .ToList();

            // For example, opened projects A and B with id C give ["A","B","C"]; with id A the
            // list stays ["A","B"].
            if (projectId != null && !openedProjects.Contains(projectId))
                openedProjects.Add(projectId);

            if (openedProjects.Count > 0)
            {
                _logger.LogDebug("Updating active project file to include {0}", projectId);
                var dir = Path.GetDirectoryName(activeProjectPath);
                if (dir != null)
                {
                    // The per-user directory may not exist yet, and WriteAllTextAsync does not
                    // create it.
                    Directory.CreateDirectory(dir);
                }
                await File.WriteAllTextAsync(activeProjectPath, JsonConvert.SerializeObject(openedProjects));
                _lastActiveFilePath = activeProjectPath;
            }
            else
            {
                // With no project open, the file is removed so the service has no list to read.
                // The path is still returned to callers.
                if (File.Exists(activeProjectPath))
                {
                    _logger.LogDebug("No active project");
                    File.Delete(activeProjectPath);
                    _lastActiveFilePath = null;
                }
            }
            return activeProjectPath;
        }

        private async Task<string> GetActiveProjectFilepath()
        {
            // The directory depends on the active account, so the file moves when the account
            // changes.
            string dir = await _locations.GetCurrentUserProjectDatabasesDirectory(_accountManager);
            return Path.Combine(dir, ".active.json");
        }

        private static bool IsBackgroundSyncServiceRunning()
        {
            // Counts any process with this name, not only the one launched by this class.
            var processes = Process.GetProcessesByName(SyncServiceAppName);
            return processes.Length != 0;
        }

        public ValueTask DisposeAsync()
        {
            // Unhooked first so a late event cannot recreate the file after it is deleted.
            _activeStorage.Initialized -= OnActiveProjectChanged;
            _projectManager.ActiveStorageChanging -= OnActiveProjectChanging;

            if (_lastActiveFilePath != null)
            {
                try
                {
                    File.Delete(_lastActiveFilePath);
                }
                catch (Exception ex)
                {
                    // Deletion failures are only logged, so disposal still completes.
                    _logger.LogError(ex, "Failed to cleanup active project file");
                }
            }

            // All work here is synchronous, so an already completed task is returned.
            return ValueTask.CompletedTask;
        }
    }
}
