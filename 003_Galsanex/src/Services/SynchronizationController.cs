/*
 * Drives cloud synchronization of the active project's storage. A one-shot timer, storage events
 * and a user-started manual sync all lead into SynchronizeAsync, which either pushes or fully
 * syncs and then re-arms the timer with an interval chosen by the outcome. Push failures reported
 * by the storage become blocking prompts where the user discards, retries or aborts, and an
 * optional apply-to-all choice is kept in _applyToAll for the rest of the sync run. Discards that
 * cannot finish at once are queued and retried when the originating storage next raises
 * SyncCompleted. HTTP 403 failures take a separate path that offers, once per project, to back up
 * and reset the project from the cloud.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using DorneBex.DataSync; using Galsanex.Storage;
using DorneBex.DataSync.CloudSync;
using DorneBex.DataSync.Exceptions;
using DorneBex.DataSync.IO;
using Galsanex.ViewModel.Map; using Galsanex; using Galsanex.Services;
using Microsoft.Datasync.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Ical.Net;
using DorneBex.DataSync.Abstractions;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Gis;
using DorneBex.Licensing.Exceptions; using Galsanex.Exceptions;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Licensing.Model;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.WebApi.Shared.Models.Enums;
using Galsanex.Data;
using Galsanex.Model;
using System.Reactive.Linq;
using Galsanex.ViewModel;
using Galsanex.Properties;
using Galsanex.Utils;

namespace Galsanex.Services;

public class SynchronizationController : ISynchronizationController, IDisposable
{
    public static int StartupDelayMilliseconds { get; set; } = 5000;

    public static double PushPollIntervalSeconds { get; set; } = 12;

    /// <summary>
    /// Longest the manual-sync progress wait is allowed to hang on a sync
    /// that neither finishes nor fails.
    /// </summary>
    public static TimeSpan ManualSyncWaitTimeout { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Seconds until the next timer tick after a normal sync, and the default for StartTimer. 180
    /// means a quiet project syncs roughly every three minutes.
    /// </summary>
    private const int DefaultSynchronizationInterval = 180;
    /// <summary>
    /// Seconds before retrying after cancellation, attachment push failures, network errors and
    /// unknown errors. An AbortSyncException multiplies it by ten, giving 600 seconds.
    /// </summary>
    private const int RetrySynchronizationInterval = 60;

    private readonly IAppSettings _appSettings;
    private readonly ICloudVersionCheck _cloudVersionCheck;
    private readonly IAccountManager _accountManager;
    private readonly IProjectBackupService _projectBackupService;
    private readonly IProjectManager _projectManager;

    public ISynchronizableDataStorage ActiveStorage => _projectManager.ActiveStorage;

    /// <summary>
    /// Shared across instances and read by SynchronizeAsync to throttle syncing when the user has
    /// been idle. While it is not running, no throttling happens at all; SynchronizeAsync restarts
    /// it when it lets an idle-period sync through.
    /// </summary>
    public static readonly Stopwatch ActivityTimer = new();

    /// <summary>
    /// The progress dialog of the manual sync currently on screen, used to refuse a second manual
    /// sync while one is showing. Its Hidden handler sets it back to null.
    /// </summary>
    private ProgressMessage _manualSync;

    private readonly ILogger _logger;
    /// <summary>
    /// Restarted at the start of every sync attempt. The network backoff in InvalidateAutomaticPush
    /// measures how long ago the last attempt was from it.
    /// </summary>
    private readonly Stopwatch _lastSyncAttempt = new();
    private UserNotification _cloudVersionNotice;
    /// <summary>
    /// Token source passed to every storage push or sync. Once cancelled (which Dispose does),
    /// SynchronizeAsync returns before touching the storage.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Started in the constructor so the 180-second spacing between cloud-version notices can be
    /// measured from it.
    /// </summary>
    private readonly Stopwatch _lastCloudVersionNoticeShown = new();
    /// <summary>
    /// Sync errors whose discard is still outstanding. Every read and write locks on the list
    /// itself, because discards, duplicate checks and cleanup can run from different sync handling
    /// tasks.
    /// </summary>
    private readonly List<SyncError> _failedDiscard = new();
    private readonly SemaphoreSlim _failedDiscardCleanupGate = new(1, 1);
    /// <summary>
    /// Project ids already prompted this session for a permission-blocked
    /// sync failure, so an ongoing loop of 403s doesn't spam the user with
    /// repeated notices. Cleared when the active project changes.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _permissionBlockedProjectsPrompted = new();
    /// <summary>
    /// Last exception from a failed sync. It is cleared only by a fully successful sync. While it
    /// is an AbortSyncException, automatic pushes are skipped, and HandleUnknownSyncError compares
    /// new errors against it to avoid repeating the same toast.
    /// </summary>
    private Exception _lastFailure;
    /// <summary>
    /// Counts network-type failures. Incremented by HTTP, web and network exceptions and reset by a
    /// successful sync or a positive online check. Above 2, automatic pushes back off.
    /// </summary>
    private int _networkFailCount;
    /// <summary>
    /// Set to -1 while an automatic push runs and to the remaining push count afterwards. In manual
    /// sync mode the timer tick reads it only to decide whether to log that auto-sync is disabled.
    /// </summary>
    private long _pendingSyncOperations;
    /// <summary>
    /// A one-shot timer: StartTimer always creates it with a zero period. A sync run nulls it at
    /// the start, and each outcome replaces it, so at most one tick is pending at a time.
    /// </summary>
    private Timer _syncTimer;
    private bool _hideCloudVersionNotice;
    private bool _hasShownCloudVersionNotice;
    /// <summary>
    /// The storage whose events this controller is attached to. It is kept separately from
    /// ActiveStorage so the handlers can be detached from the old storage after the project manager
    /// has already switched.
    /// </summary>
    private ISynchronizableDataStorage _subscribed;
    /// <summary>
    /// Limits BackupProject to one backup per sync run. SynchronizeAsync resets it before each
    /// storage push or sync. While it is set, discard failures are not logged as critical.
    /// </summary>
    private bool _backupInProgress;
    /// <summary>
    /// True only while the push sync started by
    /// <see cref="InvalidateAutomaticPush"/> is actually running - armed before
    /// the sync starts and cleared in its finally.
    /// </summary>
    private bool _automaticPush;
    /// <summary>
    /// An apply-to-all choice (RetryAll or DiscardAll) made through the failure prompt's checkbox.
    /// It seeds the response for later failure batches in the same run. SynchronizeAsync and Abort
    /// clear it.
    /// </summary>
    private SyncFailureUserResponse? _applyToAll;
    private readonly IBackgroundSyncMonitor _backgroundSyncMonitor;
    private readonly IViewNavigation _viewNavigation;
    private readonly IViewModelLocator _viewModelLocator;

    public int SynchronizationInterval { get; set; }

    public bool SyncInProgress { get; private set; }

    /// <summary>
    /// Arms the first sync tick for 180 seconds from construction, before any storage exists. If no
    /// project is active by then, SynchronizeAsync simply returns. Storage events are hooked later,
    /// through ActiveStorageChanged.
    /// </summary>
    public SynchronizationController(IProjectManager projectManager, ILogger logger,
        IAppSettings appSettings, ICloudVersionCheck cloudVersionCheck, IAccountManager accountManager, IProjectBackupService projectBackupService,
        IBackgroundSyncMonitor backgroundSyncMonitor, IViewNavigation viewNavigation, IViewModelLocator viewModelLocator)
    {
        _projectManager = projectManager;
        _logger = logger;
        _appSettings = appSettings;
        _cloudVersionCheck = cloudVersionCheck;
        _accountManager = accountManager;
        _projectBackupService = projectBackupService;
        _backgroundSyncMonitor = backgroundSyncMonitor;
        _viewNavigation = viewNavigation;
        _viewModelLocator = viewModelLocator;
        SynchronizationInterval = DefaultSynchronizationInterval;
        // Starting this here lets the first unsupported-version notice be timed from construction.
        // _hasShownCloudVersionNotice lets that first notice through regardless.
        _lastCloudVersionNoticeShown.Start();

        StartTimer(DefaultSynchronizationInterval);
        _projectManager.ActiveStorageChanged += OnActiveStorageChanged;
    }

    /// <summary>
    /// Shows a cancellable progress dialog while a full sync runs on the thread pool. The dialog's
    /// status is driven by polling the given storage's pending push and pull counts every 200 ms.
    /// Cancelling the dialog only ends the waiting: the sync itself runs under the controller's own
    /// token, not this one.
    /// </summary>
    public async Task ManualSync(ISynchronizableDataStorage storage)
    {
        // Only one manual sync dialog at a time. A second request while the first dialog is
        // visible is logged and ignored.
        if (_manualSync?.IsShowing == true)
        {
            _logger.LogWarning("Manual sync already showing");
            return;
        }

        // Without the Project licence scope the user gets a warning toast and nothing is synced.
        // SynchronizeAsync would otherwise skip the sync silently.
        var isLicensed = await _accountManager.HasScopeAsync(LicenseScope.Project);
        if (!isLicensed)
        {
            await ToastNotification.ShowWarning(StringResources.Sync_LicenseNotFound);
            return;
        }

        // A manual sync is an explicit user request, so the project manager's auth breaker for
        // this storage is reset before syncing. That lets the sync try again after earlier
        // authorization failures.
        if (storage?.StorageInfo != null) _projectManager.ResetSyncAuthBreaker(storage.StorageInfo);

        using var cancellationTokenSource = new CancellationTokenSource();
        var progressMessage = new ProgressMessage(StringResources.Sync_ManualCloudSync, cancellationTokenSource: cancellationTokenSource);

        // Clears _manualSync only if it still points at this dialog. That way a dialog hidden late
        // cannot null out a newer manual sync's dialog.
        progressMessage.Hidden += (sender, _) =>
        {
            if (_manualSync == sender)
            {
                _manualSync = null;
            }
        };
        _manualSync = progressMessage;

        await progressMessage.Show();

        // Errors from the sync are caught, logged and shown as a toast inside the task. The
        // waiting code below therefore never sees them, and it ends through its own polling or
        // timeout.
        Task syncTask = Task.Run(async () =>
        {
            try
            {
                await SynchronizeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                await ToastNotification.ShowError(StringResources.Sync_CloudSynchronizationFailed);
            }
        });

        try
        {
            try
            {
                var timer = Stopwatch.StartNew();
                var totalPendingPush = storage.PendingPushOperations;

                // Returns true when waiting should stop without the sync finishing: the project
                // was closed (storage no longer initialized), the user cancelled the dialog, or
                // ManualSyncWaitTimeout has passed. Each such stop is logged with all three
                // values.
                bool ManualSyncHasDisappeared()
                {
                    if (storage.IsInitialized
                        && !cancellationTokenSource.IsCancellationRequested
                        && timer.Elapsed <= ManualSyncWaitTimeout)
                    {
                        return false;
                    }

                    _logger.LogWarning(
                        "Manual sync progress wait ended before the sync completed (initialized: {Initialized}, cancelled: {Cancelled}, elapsed: {Elapsed:g}); dismissing the progress dialog so it can't be orphaned (UI-2971)",
                        storage.IsInitialized, cancellationTokenSource.IsCancellationRequested, timer.Elapsed);
                    return true;
                }

                // Push phase. Progress counts pushed items as the starting total minus what
                // remains. For example, 40 pending at the start and 25 left now shows 15 of 40.
                // Offline-only storage skips this phase.
                while (storage.PendingPushOperations > 1 && !storage.IsOfflineOnly)
                {
                    // If two seconds have passed and the storage is not syncing while pushes are
                    // still pending, the push is taken to have stalled. The user is warned and the
                    // wait moves on to the pull phase.
                    if (timer.ElapsedMilliseconds > 2000 && !storage.SyncInProgress)
                    {
                        await ToastNotification.ShowWarning(StringResources.Sync_FailedToPushToCloud);
                        break;
                    }

                    if (ManualSyncHasDisappeared())
                    {
                        break;
                    }

                    var pendingPush = totalPendingPush - storage.PendingPushOperations;
                    progressMessage.Status = string.Format(StringResources.Sync_PushingFormat, pendingPush, totalPendingPush);
                    await Task.Delay(200);
                }

                //Give the pull a moment to start
                if (!storage.SyncInProgress)
                {
                    await Task.Delay(100);
                }

                // Pull phase. The status shows the item count only when more than one pull is
                // pending; otherwise it shows a generic synchronizing message.
                while (storage.SyncInProgress)
                {
                    if (ManualSyncHasDisappeared())
                    {
                        break;
                    }

                    var pendingPull = storage.PendingPullOperations;
                    progressMessage.Status = pendingPull > 1
                        ? string.Format(StringResources.Sync_PullingItemsFormat, pendingPull.Value)
                        : StringResources.Sync_SynchronizingWithCloud;
                    await Task.Delay(200);
                }

                //Wait for synchronize to complete, but never longer than the manual sync timeout
                var remainingWait = ManualSyncWaitTimeout - timer.Elapsed;
                await Task.WhenAny(syncTask, Task.Delay(remainingWait > TimeSpan.Zero ? remainingWait : TimeSpan.Zero));

                var projectClosed = !storage.IsInitialized;
                var cancellationRequested = cancellationTokenSource.IsCancellationRequested;
                // Analytics only for a genuine timeout. A wait that ended because the project
                // closed or the user cancelled is not reported, and the event records whether the
                // sync task had finished.
                if (timer.Elapsed > ManualSyncWaitTimeout && !projectClosed && !cancellationRequested)
                {
                    AnalyticsWrapper.TrackEvent(
                        "sync.lock.timeout",
                        new Dictionary<string, string>
                        {
                            ["caller"] = "manual_sync",
                            ["project_id"] = storage.StorageInfo?.ProjectId ?? "unknown",
                            ["sync_completed"] = syncTask.IsCompleted ? "true" : "false",
                        });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Manual sync failed");
                await ToastNotification.ShowError(StringResources.Sync_CloudSyncFailed);
            }
        }
        finally
        {
            // Runs on every path, including after an error toast, so the progress dialog is always
            // hidden and its Hidden handler clears _manualSync.
            await progressMessage.Hide();
        }
    }

    /// <summary>
    /// Clears the per-project 403 prompts, so a newly opened project can be prompted again. It then
    /// moves the storage event handlers from the previous storage to the new one and starts
    /// monitoring it right away. The Initialized handler repeats that start once the new storage
    /// finishes initializing.
    /// </summary>
    private void OnActiveStorageChanged(object sender, EventArgs e)
    {
        _permissionBlockedProjectsPrompted.Clear();

        if (_subscribed != null)
        {
            _subscribed.Initialized -= ActiveStorage_Initialized;
            _subscribed.SyncFailed -= ActiveStorage_SyncFailed;
            _subscribed.SyncStateChanged -= ActiveStorage_SyncStateChanged;
        }

        var activeStorage = ActiveStorage;
        if (activeStorage != null)
        {
            _subscribed = activeStorage;
            StartAndMonitorSync();
            // SyncFailed is not attached here; StartAndMonitorSync attaches it, and only for
            // storage that is not offline-only.
            activeStorage.Initialized += ActiveStorage_Initialized;
            _subscribed.SyncStateChanged += ActiveStorage_SyncStateChanged;
        }
    }

    /// <summary>
    /// Any state change that leaves pending record or attachment pushes triggers an automatic push.
    /// It runs off the main thread as fire-and-forget, and failures are only logged.
    /// </summary>
    private void ActiveStorage_SyncStateChanged(object? sender, EventArgs e)
    {
        if (ActiveStorage?.PendingPushOperations > 0 || ActiveStorage?.PendingAttachmentPushOperations > 0)
        {
            _projectManager.ActiveStorage.App
                .RunOffMainThread(InvalidateAutomaticPush)
                .SafeFireAndForget(_logger);
        }
    }

    private void ActiveStorage_Initialized(object? sender, EventArgs e)
    {
        StartAndMonitorSync();
    }

    /// <summary>
    /// Runs on storage change and again on Initialized. It does nothing for offline-only storage or
    /// when nothing is subscribed. Otherwise it restarts the default timer and attaches the failure
    /// handler, then pushes at once if changes are already waiting.
    /// </summary>
    private void StartAndMonitorSync()
    {
        if (_subscribed?.IsOfflineOnly == false)
        {
            StartTimer();

            // Detaching before attaching keeps the handler attached at most once, even though this
            // method runs more than once for the same storage.
            _subscribed.SyncFailed -= ActiveStorage_SyncFailed;
            _subscribed.SyncFailed += ActiveStorage_SyncFailed;
            _logger.LogDebug($"Subscribed to {_subscribed.ActiveDatabaseName} sync failures");

            if (_subscribed.PendingPushOperations > 0)
            {
                _logger.LogDebug("Checking if push required after storage initialized");
                InvalidateAutomaticPush().SafeFireAndForget(_logger);
            }
        }
    }

    /// <summary>
    /// Failures another handler already dealt with are skipped. Otherwise the prompt work is
    /// registered as a handling task on the event args rather than run inside the event.
    /// </summary>
    private void ActiveStorage_SyncFailed(object? sender, SyncFailedEventArgs e)
    {
        if (e.Handled)
        {
            _logger.LogWarning("Sync error was handled previously");
            return;
        }

        e.AddHandlingTask(() => NotifyUserAndHandleFailures(e));
    }

    /// <summary>
    /// A batch with any 403 triggers at most one permission-blocked prompt, and those failures are
    /// then left out of the per-item prompts. The remaining failures are handled in order, and each
    /// item's response becomes the starting response for the next item, so a RetryAll or DiscardAll
    /// choice carries through the rest of the batch.
    /// </summary>
    private async Task NotifyUserAndHandleFailures(SyncFailedEventArgs e)
    {
        _logger.LogDebug($"Processing {e.Failures.Count} sync failures");

        if (e.Failures.Any(f => (int)(f.Error.Status ?? 0) == 403))
        {
            await HandlePermissionBlockedProject();
        }

        var syncFailures = e.Failures.Where(f => (int)(f.Error.Status ?? 0) != 403).ToList();

        // Counts down so each prompt can offer to apply the choice to the failures still ahead.
        // For three failures where the first already has a pending discard, the next two see
        // counts 2 and then 1.
        var remainingFailures = syncFailures.Count;
        // Starts from an apply-to-all choice made earlier in this sync run, or the default when
        // there is none.
        var syncFailureUserResponse = _applyToAll.GetValueOrDefault();

        foreach (var syncError in syncFailures)
        {
            // An item already queued for discard is not prompted again. Instead, the cleanup is
            // re-armed on the storage that reported it.
            if (IsDiscardPending(syncError))
            {
                _logger.LogWarning($"The handling of error for {syncError.Error.TableName} {syncError.ItemId} is already pending");
                ArmFailedDiscardCleanup(syncError.Storage);
                remainingFailures--;
                continue;
            }

            var currentRemainingItems = remainingFailures--;
            syncFailureUserResponse = await HandleSyncFailure(syncError, currentRemainingItems, syncFailureUserResponse);
        }

        // Reached only when no prompt was aborted. An abort throws AbortSyncException out of this
        // loop before the batch is marked handled.
        e.Handled = true;
    }

    /// <summary>
    /// Returns the response to carry on to the next failure. RetryAll passes through without a
    /// prompt, which leaves the item to be pushed again. DiscardAll discards without a prompt.
    /// Otherwise a blocking prompt asks the user, and an abort reinitializes the storage and
    /// throws.
    /// </summary>
    private async Task<SyncFailureUserResponse> HandleSyncFailure(SyncError syncError, int failureCount, SyncFailureUserResponse lastResponse)
    {
        if (lastResponse == SyncFailureUserResponse.RetryAll)
        {
            _logger.LogInformation("Continuing retry all");
            return SyncFailureUserResponse.RetryAll;
        }

        if (lastResponse == SyncFailureUserResponse.DiscardAll)
        {
            _logger.LogInformation("Continuing discard all");
            await DiscardErroredItem(syncError);
            return lastResponse;
        }

        var syncFailureUserResponse = SyncFailureUserResponse.NotSet;
        // The detail clause prefers the error's own message, then the item's "name" field together
        // with its table. If neither exists, it is just a full stop.
        var details = ".";
        if (syncError.Message != null)
        {
            details = string.Format(StringResources.Sync_ErrorBecauseClauseFormat, syncError.Message);
        }
        else if (syncError.Error.Item?.TryGetValue("name", out var value) ?? false)
        {
            details = string.Format(StringResources.Sync_ErrorTableItemClauseFormat, syncError.Error.TableName, value.Value<string>());
        }
        var message = string.Format(StringResources.Sync_FailedToPushDetails, details);

        var notification = new BlockingUserNotification(message, StringResources.Sync_CloudSyncFailedTitle, NotificationSeverity.Error, NotificationPriority.Normal);

        // The "do this for all" checkbox appears only when at least one more failure follows this
        // one.
        if (failureCount > 1)
        {
            notification.CheckBoxMessage = string.Format(StringResources.Sync_DoThisForAll, failureCount);
        }

        // A discard first backs up the project, at most once per sync run, so the local change is
        // not lost. Checking the box makes DiscardAll the response for the rest of the run.
        var discardAction = NotificationAction.ForAction(async () =>
        {
            if (notification.CheckBoxIsChecked)
            {
                syncFailureUserResponse = SyncFailureUserResponse.DiscardAll;
                _applyToAll = syncFailureUserResponse;
            }

            await BackupProject();
            await DiscardErroredItem(syncError);
        }, StringResources.Sync_Discard);
        // A retry discards nothing; the item stays queued and is pushed again on the next sync. A
        // backup is still made, and checking the box makes RetryAll the response for the rest of
        // the run.
        var retryAction = NotificationAction.ForAction(async () =>
        {
            _logger.LogInformation("Retrying sync for errored item");
            if (notification.CheckBoxIsChecked)
            {
                syncFailureUserResponse = SyncFailureUserResponse.RetryAll;
                _applyToAll = syncFailureUserResponse;
            }

            await BackupProject();
        }, StringResources.Retry);
        // Abort also clears any apply-to-all choice, so the next sync run starts prompting afresh.
        var abortAction = NotificationAction.ForAction(() =>
        {
            _logger.LogError("Aborting sync operation");
            syncFailureUserResponse = SyncFailureUserResponse.Abort;
            _applyToAll = null;
        }, StringResources.Sync_AbortSync);

        notification.SetUserActions(discardAction, retryAction, abortAction);

        // Show displays the prompt, and awaiting the notification itself waits until the user has
        // picked an action. Only then is syncFailureUserResponse read.
        await notification.Show();
        await notification;

        _projectManager.ActiveStorage.App.TrackEvent("unresolvable_conflict", new Dictionary<string, string>
        {
            ["table"] = syncError.Error.TableName,
            ["user_response"] = syncFailureUserResponse.ToString()
        });

        // The storage is reinitialized before throwing. The thrown AbortSyncException then ends
        // the failure handling and, once stored as _lastFailure, blocks automatic pushes until a
        // sync succeeds.
        if (syncFailureUserResponse == SyncFailureUserResponse.Abort)
        {
            await ActiveStorage.Reinitialize();
            throw new AbortSyncException(StringResources.Sync_UserAbortedMessage);
        }

        return syncFailureUserResponse;
    }

    /// <summary>
    /// The backup is taken from the active storage's database path. The flag is set before the
    /// backup runs, so an overlapping discard or retry in the same run does not start a second one.
    /// </summary>
    private async Task BackupProject()
    {
        if (_backupInProgress)
        {
            _logger.LogInformation("Backup already created");
            return;
        }

        _logger.LogWarning("Creating project backup");
        _backupInProgress = true;
        var activeProjectPath = ActiveStorage.ActiveDatabasePath;
        var backupResult = await _projectBackupService.CreateBackup(activeProjectPath);
        await ToastNotification.ShowSuccess(StringResources.Sync_BackupCreated);
    }

    /// <summary>
    /// Prompts once per project id until the flag is cleared, either by a project change or by the
    /// end of a reset attempt. Accepting the prompt runs BackupAndResetProject; Cancel does
    /// nothing. When no project is active, the 403 failures are only logged.
    /// </summary>
    private async Task HandlePermissionBlockedProject()
    {
        var storageInfo = _projectManager.ActiveStorageInfo;
        if (storageInfo == null)
        {
            _logger.LogError("Permission-blocked sync failure with no active project; unpushable changes were dropped from this batch and will not resurface until the project is reopened");
            return;
        }

        // TryAdd fails when this project has already been prompted, so a run of 403s across sync
        // batches produces a single notice.
        if (!_permissionBlockedProjectsPrompted.TryAdd(storageInfo.ProjectId, 0))
        {
            _logger.LogInformation("Already prompted for permission-blocked project {0}", storageInfo.ProjectId);
            return;
        }

        _logger.LogWarning("Project {0} has changes the current user is not permitted to upload", storageInfo.ProjectId);
        AnalyticsWrapper.TrackEvent("sync.auth.permission_denied", new Dictionary<string, string>
        {
            ["status"] = "403",
            ["project_id"] = storageInfo.ProjectId ?? "unknown",
        });
        var discardAction = NotificationAction.ForAction(
            () => BackupAndResetProject(storageInfo),
            StringResources.Sync_PermissionBlockedReset,
            true);
        var cancelAction = NotificationAction.NoOp(StringResources.Cancel);
        await BlockingUserNotification.ShowWarning(
            StringResources.Sync_PermissionBlockedMessage,
            StringResources.Sync_PermissionBlockedTitle,
            discardAction,
            cancelAction);
    }

    /// <summary>
    /// Navigates home before resetting, so the project is not in use, and aborts if navigation is
    /// refused. It then lets the project manager back up the project and reset it from the cloud,
    /// and reports each ProjectResetResult in its own message. Any unexpected exception ends in the
    /// generic reset-failed message.
    /// </summary>
    private async Task BackupAndResetProject(LocalStorageInfo storageInfo)
    {
        ProgressMessage progress = null;
        try
        {
            try
            {
                var navigatedHome = await _viewNavigation.NavigateHome();
                if (!navigatedHome)
                {
                    _logger.LogWarning("Could not navigate home before resetting project {0}; reset aborted", storageInfo.ProjectId);
                    return;
                }

                progress = await ProgressMessage.ShowAsync(StringResources.Sync_ResetProgressBackingUp);
                var result = await _projectManager.ResetProjectFromCloudAsync(storageInfo, progress);
                // The progress dialog is hidden and set to null before the result is shown. The
                // finally block then hides it only if an exception struck while it was still up.
                await progress.TryHide();
                progress = null;

                switch (result)
                {
                    case ProjectResetResult.Success:
                        // Only a successful reset refreshes the home screen, so the reset
                        // project's state is shown.
                        await RefreshHomeScreen();
                        await UserNotification.ShowNormal(StringResources.Sync_ResetComplete, StringResources.Sync_PermissionBlockedTitle,
                            NotificationAction.NoOp(StringResources.OK));
                        break;
                    case ProjectResetResult.FailedAfterDelete:
                        await UserNotification.ShowError(StringResources.Sync_ResetFailedAfterDelete, StringResources.Sync_PermissionBlockedTitle,
                            NotificationAction.NoOp(StringResources.OK));
                        break;
                    case ProjectResetResult.BackupFailed:
                        await UserNotification.ShowError(StringResources.Sync_ResetBackupFailed, StringResources.Sync_PermissionBlockedTitle,
                            NotificationAction.NoOp(StringResources.OK));
                        break;
                    case ProjectResetResult.Offline:
                        await UserNotification.ShowError(StringResources.Sync_ResetOffline, StringResources.Sync_PermissionBlockedTitle,
                            NotificationAction.NoOp(StringResources.OK));
                        break;
                    case ProjectResetResult.CloudProjectNotFound:
                        await UserNotification.ShowError(StringResources.Sync_ResetCloudProjectNotFound, StringResources.Sync_PermissionBlockedTitle,
                            NotificationAction.NoOp(StringResources.OK));
                        break;
                    default:
                        await UserNotification.ShowError(StringResources.Sync_ResetFailed, StringResources.Sync_PermissionBlockedTitle,
                            NotificationAction.NoOp(StringResources.OK));
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error resetting permission-blocked project {0}", storageInfo.ProjectId);
                await UserNotification.ShowError(StringResources.Sync_ResetFailed, StringResources.Sync_PermissionBlockedTitle,
                    NotificationAction.NoOp(StringResources.OK));
            }
        }
        finally
        {
            if (progress != null)
            {
                await progress.TryHide();
            }

            // Removing the prompt flag, whatever the outcome, means a later 403 for this project
            // can offer the reset again.
            _permissionBlockedProjectsPrompted.TryRemove(storageInfo.ProjectId, out _);
        }
    }

    /// <summary>
    /// Refreshes the application-level home screen view model. A failure here is only logged,
    /// because the reset itself has already finished.
    /// </summary>
    private async Task RefreshHomeScreen()
    {
        try
        {
            var homeScreen = _viewModelLocator.GetFromKernel<HomeScreenViewModel>(ViewContext.Application, false);
            await homeScreen.Refresh();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh the home screen after resetting a permission-blocked project");
        }
    }

    /// <summary>
    /// A one-shot handler: it detaches itself from the storage that raised SyncCompleted before
    /// registering the cleanup. Each arming therefore produces at most one cleanup run. A sender
    /// that is not synchronizable storage is logged and ignored.
    /// </summary>
    private void OnSyncCompletedAfterFailedDiscard(object? sender, SyncCompletedEventArgs e)
    {
        if (sender is not ISynchronizableDataStorage storage)
        {
            _logger.LogError("SyncCompleted raised by {Sender}; cannot clean up failed discards", sender?.GetType().Name ?? "null");
            return;
        }

        storage.SyncCompleted -= OnSyncCompletedAfterFailedDiscard;
        e.AddHandlingTask(() => CompleteFailedDiscardCleanupAsync(storage), true);
    }

    private async Task CompleteFailedDiscardCleanupAsync(ISynchronizableDataStorage storage)
    {
        // Hand the cleanup its own snapshot and clear the live list while
        // holding the same lock the discard path holds while it adds to it.
        List<SyncError> failedDiscard;
        // Discards queued while the cleanup runs go into the now-empty live list, and
        // QueueFailedDiscard re-arms cleanup for them, so they are picked up after the next
        // SyncCompleted.
        lock (_failedDiscard)
        {
            // Several armings can lead here while only one snapshot holds the items. A later call
            // finds the list empty and does nothing.
            if (_failedDiscard.Count == 0)
            {
                return;
            }

            failedDiscard = new List<SyncError>(_failedDiscard);
            _failedDiscard.Clear();
        }

        await CleanupFailedDiscards(failedDiscard);
    }

    /// <summary>
    /// Retries discarding changes that previously failed to discard on their
    /// own. Callers pass their own snapshot of the list - see
    /// <see cref="CompleteFailedDiscardCleanupAsync"/>.
    /// </summary>
    private async Task CleanupFailedDiscards(List<SyncError> failedDiscard)
    {
        var anyFailed = false;
        // Each item gets one more cancel-and-discard attempt. Items that fail again are logged and
        // tracked but not queued again, and the user gets a single error toast after the whole
        // list.
        foreach (var syncError in failedDiscard)
        {
            try
            {
                _logger.LogInformation($"Cleaning up failed discard of {syncError.Error.TableName} {syncError.ItemId}");
                await syncError.SafeCancelAndDiscardItemAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to cleanup user discarded item");
                anyFailed = true;
                _projectManager.ActiveStorage.App.TrackEvent("discard_conflict_failed", new Dictionary<string, string>
                {
                    ["table"] = syncError.Error.TableName
                });
            }
        }

        if (anyFailed)
        {
            await ToastNotification.ShowError(StringResources.Sync_CompletedWithErrors);
        }
    }

    /// <summary>
    /// When the server returned its version of this item, the local change is cancelled in favour
    /// of that version. Otherwise, or when that attempt throws, the error is queued so the discard
    /// is retried once the storage finishes its next sync.
    /// </summary>
    private async Task DiscardErroredItem(SyncError syncError)
    {
        _logger.LogInformation($"User confirmed item discard: {syncError.Error.Item}");
        try
        {
            // The raw server result must contain the item's id, so the server copy is applied only
            // when it is for the item that failed.
            if (syncError.Error.Result != null && syncError.Error.RawResult.Contains(syncError.ItemId))
            {
                _logger.LogWarning("Accepting server version and discarding local version");
                await syncError.Error.CancelAndUpdateItemAsync(syncError.Error.Result);
                _logger.LogInformation($"Successfully discarded change to {syncError.Error.TableName}");
            }
            else
            {
                // No matching server copy means the local change is queued instead of deleted now.
                // The log gives foreign keys as the possible reason a delete could fail.
                _logger.LogWarning($"Queueing discard of {syncError.Error.TableName} {syncError.ItemId} because foreign keys may prevent deletion");
                QueueFailedDiscard(syncError);
            }

            // Tracked for both outcomes, after the server version is applied or after the item is
            // queued. A discard that throws skips this event.
            _projectManager.ActiveStorage.App.TrackEvent("discard_conflict", new Dictionary<string, string>
            {
                ["table"] = syncError.Error.TableName
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Failed to discard push item: {syncError.Error.Item}");

            if (!_backupInProgress)
            {
                _logger.LogCritical(ex, "Tried to discard item but failed.");
            }

            QueueFailedDiscard(syncError);
        }
    }

    /// <summary>
    /// A queued discard counts as the same failure when item id, table name and HTTP status all
    /// match. The same item failing with a different status is prompted again.
    /// </summary>
    private bool IsDiscardPending(SyncError failure)
    {
        lock (_failedDiscard)
        {
            return _failedDiscard.Any(f => f.ItemId == failure.ItemId
                && f.Error.TableName == failure.Error.TableName
                && f.Error.Status == failure.Error.Status);
        }
    }

    private void QueueFailedDiscard(SyncError syncError)
    {
        lock (_failedDiscard)
        {
            _failedDiscard.Add(syncError);
        }

        // Tie cleanup to the storage the failure actually came from, not just
        // whatever ActiveStorage is by then.
        ArmFailedDiscardCleanup(syncError.Storage);
    }

    /// <summary>
    /// Attaches the one-shot cleanup handler to the given storage, or to the active storage when
    /// none is given. Detaching first keeps at most one subscription per storage however many
    /// failures are queued.
    /// </summary>
    private void ArmFailedDiscardCleanup(ISynchronizableDataStorage? storage)
    {
        storage ??= ActiveStorage;
        if (storage == null)
        {
            _logger.LogError("No storage to clean up failed discards on");
            return;
        }

        storage.SyncCompleted -= OnSyncCompletedAfterFailedDiscard;
        storage.SyncCompleted += OnSyncCompletedAfterFailedDiscard;
    }

    ~SynchronizationController()
    {
        Dispose(false);
    }

    /// <summary>
    /// Pushes pending local changes without waiting for the next timer tick, unless sync is
    /// manual-only. It also returns when the storage is missing, uninitialized, already syncing,
    /// offline-only, paused or has nothing pending, and when the last failure was a user abort. It
    /// backs off while the network looks down and waits while a bulk transaction is open.
    /// </summary>
    private async Task InvalidateAutomaticPush()
    {
        if (_appSettings.SyncBehavior == CloudSyncBehavior.Manual)
        {
            return;
        }

        var accountInfo = await _accountManager.RefreshActiveUserAccount();
        if (accountInfo?.LicenseAssignments == null || accountInfo.LicenseAssignments.All(a =>
                a.Status != LicenseAssignmentStatus.RevokedByAccount &&
                a.Status != LicenseAssignmentStatus.RevokedByAdmin))
        {
            return;
        }

        // In background-service mode the background sync service is started if needed. The in-app
        // push below still runs as well.
        if (_appSettings.SyncBehavior == CloudSyncBehavior.BackgroundService)
        {
            var serviceState = await _backgroundSyncMonitor
                .StartBackgroundSyncIfNeededAsync();
            _logger.LogTrace("Background sync service state: {0}", serviceState);
        }

        var storage = ActiveStorage;
        if (storage is not { IsInitialized: true } || storage.SyncInProgress || storage.IsOfflineOnly || storage.SyncingPaused)
        {
            return;
        }

        var pendingOperations = storage.PendingAttachmentPushOperations + storage.PendingPushOperations;
        if (pendingOperations <= 0)
        {
            return;
        }

        if (_lastFailure is AbortSyncException)
        {
            _logger.LogWarning("Automated push sync has been aborted");
            return;
        }

        // Backoff after more than two network failures within five minutes of the last attempt. If
        // that attempt was over two seconds ago, an online check can reset the count and let the
        // push go ahead. For example, three failures and a last attempt one minute ago while still
        // offline means the push is skipped.
        if (_networkFailCount > 2 && _lastSyncAttempt.Elapsed.TotalMinutes < 5)
        {
            try
            {
                if (_lastSyncAttempt.Elapsed.TotalSeconds > 2)
                {
                    var isOnline = await _accountManager.IsOnline();
                    if (isOnline)
                    {
                        _logger.LogInformation("Internet connection appears restored");
                        _networkFailCount = 0;
                    }
                    else
                    {
                        _logger.LogTrace("Still not online");
                    }
                }
            }
            catch (Exception)
            {
                _logger.LogDebug("Still not online");
            }

            if (_networkFailCount > 0)
            {
                _logger.LogDebug("Skipping auto push, no internet connection {ElapsedTotalMinutes:N1} min", _lastSyncAttempt.Elapsed.TotalMinutes);
                return;
            }
        }

        if (storage.HasPendingTransaction())
        {
            _logger.LogDebug("Bulk transaction in progress so automatic push will be deferred");
            return;
        }

        _logger.LogInformation("Found {PendingPush} items to push to cloud", pendingOperations);

        // Keeps overlapping state-change events from starting a second automatic push while one is
        // still awaiting SynchronizeAsync.
        if (_automaticPush)
        {
            _logger.LogWarning("Automatic push is already in progress");
            return;
        }

        _pendingSyncOperations = -1;
        _automaticPush = true;
        try
        {
            // When LastSync is under 90 seconds, only a push is done; otherwise the push is part
            // of a full pull-and-push sync. The finally block clears the in-progress flag even
            // when the sync throws.
            await SynchronizeAsync(storage.LastSync.TotalSeconds < 90);
        }
        finally
        {
            _automaticPush = false;
        }

        // Records the pushes left after this run. The manual-mode timer tick reads it only for
        // logging.
        _pendingSyncOperations = storage.PendingPushOperations;
    }

    /// <summary>
    /// Replaces any pending tick with a single tick after the given number of seconds. A zero
    /// period means it never repeats, so every sync run must call this again to keep the cycle
    /// going.
    /// </summary>
    private void StartTimer(int interval = DefaultSynchronizationInterval)
    {
        _logger.LogDebug("Starting sync timer at interval {Interval} seconds", interval);

        _syncTimer?.Dispose();
        _syncTimer = new Timer(OnSyncTick, null, TimeSpan.FromSeconds(interval), TimeSpan.Zero);
    }

    /// <summary>
    /// Timer callback, hence async void. In manual sync mode the tick only logs when work is
    /// pending and does not sync. Nothing re-arms the timer on that path, so automatic ticks stop
    /// until a sync runs by another route.
    /// </summary>
    private async void OnSyncTick(object? state)
    {
        if (_appSettings.SyncBehavior == CloudSyncBehavior.Manual)
        {
            if (_pendingSyncOperations > 0 ||
                ActiveStorage?.PendingPushOperations > 0 ||
                ActiveStorage?.PendingPullOperations > 0)
            {
                _logger.LogDebug("auto-sync disabled");
            }

            return;
        }

        await SynchronizeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Full sync, pulling as well as pushing, for the timer, manual sync and other callers.
    /// </summary>
    public Task SynchronizeAsync()
    {
        return SynchronizeAsync(false);
    }

    /// <summary>
    /// Runs one push or full sync of the active storage and schedules the next tick from the
    /// outcome. A success with work left retries in 10 seconds; a clean success waits 180.
    /// Cancellation and attachment, network or unknown errors wait 60, or 600 after an abort, and
    /// most other errors use the default. A bulk transaction defers the sync by 15 seconds.
    /// </summary>
    public async Task SynchronizeAsync(bool pushOnly)
    {
        var storage = ActiveStorage;
        if (storage == null)
        {
            return;
        }

        if (storage.SyncingPaused)
        {
            _logger.LogTrace("Cloud sync paused");
        }

        if (storage.IsOfflineOnly)
        {
            _logger.LogDebug("No need to sync offline only database");
            return;
        }

        if (storage.HasPendingTransaction())
        {
            _logger.LogDebug("Deferring sync because a bulk operation is in progress");
            StartTimer(15);
            return;
        }

        // Idle throttling applies only when the user has been inactive for over 12 minutes and
        // nothing local is waiting to push. After over an hour of inactivity with LastSync over 10
        // minutes, one sync is let through and the activity timer restarts. Otherwise a sync
        // happens only for pending pulls; with none, the next tick is scheduled at the default
        // interval and nothing is synced.
        if (SynchronizationController.ActivityTimer.IsRunning && SynchronizationController.ActivityTimer.Elapsed.TotalMinutes > 12
            && storage.PendingPushOperations + storage.PendingAttachmentPushOperations < 1)
        {
            // User activity based sync throttling.
            // If the user has not been actively using the app for while then delay sync.
            if (SynchronizationController.ActivityTimer.Elapsed.TotalHours > 1
                && storage.LastSync.TotalMinutes > 10)
            {
                // If sync hasn't had to run in while but the user hasn't been active
                // lets occasional sync regardless
                // This is to address apps which are built to go long periods of time
                // without use while still wanting to sync new updates that come in
                // Interval should be longer than initial sync interval
                _logger.LogInformation("Allowing sync to occur even though activity has not been detected for over 1 hour.");
                SynchronizationController.ActivityTimer.Restart();
            }
            else if (storage.PendingPullOperations > 0)
            {
                // Pending pulls while a storage sync is already running: that sync will handle
                // them, so this call just returns.
                if (storage.SyncInProgress)
                {
                    return;
                }

                _logger.LogInformation($"Although no user activity, there are {storage.PendingPullOperations} pending pull operations");
            }
            else
            {
                _logger.LogInformation("User activity has not been detected so sync will be suppressed");
                StartTimer();
                return;
            }
        }

        if (!SynchronizationController.ActivityTimer.IsRunning)
        {
            _logger.LogDebug("Activity timer is not running so sync throttling will not occur");
        }

        _logger.LogDebug($"Beginning cloud sync operation. Push only: {pushOnly}");

        if (SyncInProgress)
        {
            _logger.LogWarning("Sync was already previously in progress");
        }

        // Set before any awaited work and cleared in the finally block. Overlapping calls only log
        // a warning; they are not blocked.
        SyncInProgress = true;

        var syncWorkingMessage = WorkingMessage.Send("SynchronizeAsync");

        try
        {
            _lastSyncAttempt.Restart();
            // Removing the pending tick here lets the finally block tell whether any path below
            // scheduled the next one. A null timer means none did.
            _syncTimer?.Dispose();
            _syncTimer = null;
            var isLicensed = await _accountManager.HasScopeAsync(LicenseScope.Project);
            if (!isLicensed)
            {
                _logger.LogWarning("User does not have a valid license so cloud sync will be skipped");
                return;
            }

            var isVersionSupported = await _cloudVersionCheck.CheckCloudVersionAsync(false).ConfigureAwait(false);
            if (!isVersionSupported)
            {
                _logger.LogError("Current application version is not compatible with the cloud");

                // Only 1 active notice at a time and only one every 3 minutes
                if (!_hideCloudVersionNotice && (_cloudVersionNotice?.IsDismissed ?? true) &&
                    (!_hasShownCloudVersionNotice || _lastCloudVersionNoticeShown.Elapsed.TotalSeconds >= 180))
                {
                    _cloudVersionNotice = new UserNotification(StringResources.Sync_AppUpdateRequired,
                        StringResources.Sync_AppUpdateRequiredTitle, NotificationSeverity.Information,
                        NotificationPriority.Normal, StringResources.Sync_DontShowAgain);
                    // Ticking "don't show again" and pressing OK sets the hide flag and saves
                    // settings. Either way the notice reference is cleared, so the next
                    // unsupported check may show a new one.
                    _cloudVersionNotice.SetUserActions(NotificationAction.ForAction(async () =>
                    {
                        if (_cloudVersionNotice.CheckBoxIsChecked)
                        {
                            _hideCloudVersionNotice = true;
                            await _appSettings.Save();
                        }

                        _cloudVersionNotice = null;
                    }, StringResources.OK));

                    await _cloudVersionNotice.Show();

                    _lastCloudVersionNoticeShown.Restart();
                    _hasShownCloudVersionNotice = true;
                }

                return;
            }

            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _logger.LogWarning("Synchronization will not occur because push has been explicitly cancelled");
                return;
            }

            // Each sync run starts with no apply-to-all choice and no backup made. Failure prompts
            // in this run therefore ask again and can create one fresh backup.
            _applyToAll = null;
            _backupInProgress = false;

            if (pushOnly)
            {
                await storage.Push(_cancellationTokenSource.Token);
            }
            else
            {
                await storage.SynchronizeAsync(_cancellationTokenSource.Token);
            }

            // Work still pending after the sync, pulls or pushes, leads to a follow-up tick in 10
            // seconds instead of the default. _lastFailure and the network fail count are then
            // left as they were.
            if (ActiveStorage?.IsInitialized == true &&
                (ActiveStorage?.PendingPullOperations > 0 || ActiveStorage?.PendingPushOperations > 0))
            {
                _logger.LogInformation("Additional sync is still required");

                StartTimer(10);
                return;
            }

            _logger.LogDebug("Synchronization operation completed successfully.");

            StartTimer(DefaultSynchronizationInterval);
            _lastFailure = null;

            // Network connectivity has been confirmed to be active
            _networkFailCount = 0;
        }
        catch (OperationCanceledException ex)
        {
            _logger.LogWarning("Synchronization task cancelled");

            // AbortSyncException is caught here as a kind of OperationCanceledException. It waits
            // ten times the retry interval, and storing it in _lastFailure also stops automatic
            // pushes until a sync succeeds.
            var retryTimeSeconds = ex is AbortSyncException ? RetrySynchronizationInterval * 10 : RetrySynchronizationInterval;

            _lastFailure = ex;
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogWarning(ex, "Sync canceled. Retrying in {retryTime}", retryTimeSeconds);
            }
            else
            {
                _logger.LogWarning("Sync canceled, retrying in {retryTime} seconds", retryTimeSeconds);
            }

            StartTimer(retryTimeSeconds);
        }
        catch (HttpRequestException e)
        {
            if (e.InnerException is System.Net.Sockets.SocketException socketException)
            {
                _logger.LogWarning(
                    $"Failed to synchronize due to socket exception: {socketException.SocketErrorCode} errorCode: {socketException.ErrorCode} {socketException.Message}\n{e.Message}");
            }
            else if (e.IsJavaNetworkException())
            {
                _logger.LogWarning("Could sync failed due to network failure");
            }
            else
            {
                _logger.LogWarning(e, $"Failed to sync due to HTTP request exception{Environment.NewLine}{e.Message}");
            }

            // Socket, platform network and other HTTP request failures all count toward the
            // network backoff used by automatic pushes.
            _networkFailCount++;

            StartTimer();
        }
        catch (TimeoutException e)
        {
            _logger.LogWarning(e, "Sync is taking longer than expected");

            StartTimer();
        }
        catch (System.Net.WebException ex)
        {
            _logger.LogWarning(ex, $"Sync failed with status: {ex.Status}");
            _networkFailCount++;

            StartTimer();
        }
        catch (ObjectDisposedException e)
        {
            // Should be rare?
            _logger.LogError(e, "sync aborted due to object being disposed");
            StartTimer();
        }
        catch (AttachmentPushFailedException ex)
        {
            _logger.LogError(ex, "Failed to push attachments");

            StartTimer(RetrySynchronizationInterval);
        }
        catch (DatasyncInvalidOperationException e) when (e.Message.Contains("There are still pending operations for table"))
        {
            _logger.LogWarning("Failed to push items when pulling");
            StartTimer();
        }
        catch (DorneBex.Licensing.Exceptions.AuthorizationTokenNotAvailableException ex)
        {
            _logger.LogWarning(ex, "License unavailable to synchronize active project");
            StartTimer();
        }
        catch (DorneBex.DataSync.Exceptions.AuthorizationTokenNotAvailableException ex)
        {
            _logger.LogWarning(ex, "License unavailable to synchronize active project");
            StartTimer();
        }
        catch (Exception ex)
        {
            // Network-type exceptions not caught above count as network failures and retry after
            // the retry interval, without a user notice.
            if (ex.IsNetworkException())
            {
                _logger.LogWarning($"Network connectivity error during sync{Environment.NewLine}{ex.Message}");
                _networkFailCount++;
                StartTimer(RetrySynchronizationInterval);
                return;
            }

            _logger.LogError(ex, "Unhandled cloud sync error");
            HandleUnknownSyncError(ex);
        }
        finally
        {
            SyncInProgress = false;

            syncWorkingMessage.Hide();

            // Reports the auth breaker state of the storage that was synced, even when the active
            // project changed during the sync.
            _projectManager.ReportSyncAuthBreakerState(storage?.StorageInfo);

            // The timer is null here only when a path above returned without calling StartTimer.
            if (_syncTimer == null && !storage.IsOfflineOnly)
            {
                if (storage.PendingPullOperations > 0 || ActiveStorage?.PendingPullOperations > 0)
                {
                    _logger.LogDebug("Still more pending pull operations after sync completed");

                    StartTimer(30);
                }
                else
                {
                    StartTimer();
                }
            }
            else
            {
                _logger.LogDebug("Additional sync timer is not necessary");
            }
        }
    }

    /// <summary>
    /// Notifies the user only when the error differs in message or type from the last failure, so a
    /// repeating error gives one toast. In every case it records the error as the last failure and
    /// retries after the retry interval.
    /// </summary>
    private void HandleUnknownSyncError(Exception ex)
    {
        if (_lastFailure == null || _lastFailure.Message != ex.Message || _lastFailure.GetType() != ex.GetType())
        {
            if (ex is TimeoutException)
            {
                _logger.LogWarning("Silently failing sync timeout exception");
                return;
            }

            // HTTP request errors count as network failures and produce a toast only when the
            // count reaches exactly 2. A first failure is treated as possibly transient, and later
            // ones do not add more toasts.
            if (ex is HttpRequestException)
            {
                _logger.LogWarning("Assuming http exception is network related");
                _networkFailCount++;
                if (_networkFailCount != 2)
                {
                    // Don't show error as it's likely to do with poor network connectivity
                    // Let it have a little while to resolve itself before popping this error
                    return;
                }
            }

            // Checks the inner exception's message when there is one, so a name-resolution failure
            // wrapped in another exception is also skipped silently.
            var metaException = ex.InnerException ?? ex;
            if (metaException.Message.Contains("remote name could not be resolved"))
            {
                _logger.LogWarning($"Silently failing cloud sync failure {ex.Message}");
                return;
            }

            var message = StringResources.Sync_FailedToSyncCheckConnection;
            // A 401 or 403 from the datasync service changes the message to no access. A 403 also
            // starts the once-per-project permission prompt.
            if (ex is DatasyncInvalidOperationException { Response.StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
            {
                message = StringResources.Sync_NoAccessToProject;
                if (ex is DatasyncInvalidOperationException { Response.StatusCode: HttpStatusCode.Forbidden })
                {
                    HandlePermissionBlockedProject().SafeFireAndForget(_logger);
                }
            }

            var terminalFailureStatus = (ex as DatasyncInvalidOperationException)?.Response?.StatusCode;
            // 403 is left out of terminal-failure analytics because HandlePermissionBlockedProject
            // tracks it. Others are grouped: 401 as auth, SQLite errors or locked databases as db,
            // and everything else as unknown.
            if (terminalFailureStatus is not HttpStatusCode.Forbidden)
            {
                var category = terminalFailureStatus switch
                {
                    HttpStatusCode.Unauthorized => "auth",
                    _ when ex.GetType().Name.Contains("SQLite") || ex.Message?.Contains("database is locked") == true => "db",
                    _ => "unknown",
                };

                AnalyticsWrapper.TrackEvent(
                    "sync.failure.terminal",
                    new Dictionary<string, string>
                    {
                        ["category"] = category,
                        ["exception_type"] = ex.GetType().Name,
                        ["project_id"] = _projectManager.ActiveStorageInfo?.ProjectId ?? "unknown",
                    });
            }

            ToastNotification.ShowWarning($"{StringResources.Sync_CloudSyncFailedPrefix}{message}").SafeFireAndForget(_logger);
        }

        _lastFailure = ex;
        _logger.LogWarning($"Error occurred during synchronization:\n{ex.Message}");

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogWarning(ex, "Unknown sync error:");
        }

        StartTimer(RetrySynchronizationInterval);
    }

    /// <summary>
    /// Only an explicit Dispose stops the timer and cancels the token that in-flight storage syncs
    /// use. Both paths detach the storage and project manager handlers.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            _logger.LogDebug("Disposing sync controller");
            _syncTimer?.Dispose();

            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }

        if (_subscribed != null)
        {
            _subscribed.Initialized -= ActiveStorage_Initialized;
            _subscribed.SyncFailed -= ActiveStorage_SyncFailed;
        }

        _projectManager.ActiveStorageChanged -= OnActiveStorageChanged;

        // Suppresses the finalizer for this object. The finalizer also calls Dispose(false), which
        // reaches this line as well.
        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        Dispose(true);
    }
}
