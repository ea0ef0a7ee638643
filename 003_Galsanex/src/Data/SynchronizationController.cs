/*
 * Schedules and runs cloud synchronization for whichever storage the project manager reports as
 * active, and walks the user through push conflicts the storage cannot resolve on its own. Two
 * timers drive it: a one-shot sync timer that each run re-arms with a delay chosen from its
 * outcome, and a 12-second push timer that starts a sync once the pending push count has held
 * steady across two ticks. SynchronizeAsync checks activity, license and cloud version before each
 * run, then maps each kind of failure to a retry delay or a user notice. Conflicts raised through
 * the storage's SyncFailed event go through one dialog per item, and the user's choice can apply
 * to the rest. A single project backup is taken before any discard or retry, and discards that
 * cannot be applied at once are queued until the storage reports its sync completed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using LorroMex.IO;
using LorroMex.Logging;
using Microsoft.Datasync.Client;
using Newtonsoft.Json.Linq;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Storage;
using Galsanex.Storage.CloudSync; using DorneBex.Mvvm.ViewModel;
using Galsanex.Storage.Exceptions;
using Galsanex.Subscription;
using Galsanex.Utils;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;

namespace Galsanex.Data
{
    public class SynchronizationController : ISynchronizationController, IDisposable
    {
        /// <summary>
        /// Delay in seconds for a normal re-arm of the sync timer. It is also the minimum gap
        /// between two cloud-version notices, and doubled (600 s) it is the wait after a user
        /// abort.
        /// </summary>
        private const int DefaultSynchronizationInterval = 300;
        /// <summary>
        /// Shorter delay in seconds used after cancellations, network errors, attachment push
        /// failures and unknown errors.
        /// </summary>
        private const int RetrySynchronizationInterval = 60;

        /// <summary>
        /// Used to determine time since last user activity. Only reading it from outside is safe.
        /// </summary>
        public static readonly Stopwatch ActivityTimer = new Stopwatch();
        private readonly IAppSettings _appSettings;
        private readonly ICloudVersionCheck _cloudVersionCheck;
        private readonly IAccountManager _subscriptionManager;
        /// <summary>
        /// Restarted at the start of every sync attempt. The automatic push reads it to wait 5
        /// minutes between attempts once network failures have piled up.
        /// </summary>
        private readonly Stopwatch _lastSyncAttempt = new Stopwatch();
        private readonly IProjectImportService _projectImportService;
        private readonly IProjectManager _projectManager;
        /// <summary>
        /// Started in the constructor and restarted each time the cloud-version notice is shown, so
        /// the first notice is not delayed.
        /// </summary>
        private readonly Stopwatch _lastCloudVersionNoticeShown = new Stopwatch();
        /// <summary>
        /// The progress message of a running manual sync. It is cleared by its own Hidden handler,
        /// and its presence blocks a second manual sync.
        /// </summary>
        private ProgressMessage? _manualSync;
        private readonly ILogger _logger;
        private readonly Timer _pushTimer;
        private UserNotification? _cloudVersionNotice;
        /// <summary>
        /// Last sync exception, or null after a successful run. HandleUnknownSyncError compares
        /// against it to avoid repeating a notice, and an AbortSyncException stored here stops the
        /// automatic push.
        /// </summary>
        private Exception? _lastFailure;
        /// <summary>
        /// Counts consecutive network-type failures and is reset to 0 on success. Above 2,
        /// automatic pushes are throttled.
        /// </summary>
        private int _networkFailCount = 0;
        /// <summary>
        /// Push count seen on the previous push-timer tick, used to wait until local edits stop
        /// changing that count. It is set to -1 right after a push is triggered.
        /// </summary>
        private long _pendingSyncOperations;
        /// <summary>
        /// One-shot timer for the next sync. It is null while a sync is running until some path
        /// re-arms it, and the finally block of SynchronizeAsync relies on that null.
        /// </summary>
        private Timer? _syncTimer;
        private bool _hideCloudVersionNotice;
        private bool _hasShownCloudVersionNotice;
        /// <summary>
        /// Storage whose Initialized and SyncFailed events this instance is currently subscribed
        /// to, kept so the handlers can be detached when the active storage changes.
        /// </summary>
        private ISynchronizableDataStorage? _subscribed;

        /// <summary>
        /// Limits the project backup to once per sync. It is reset at the start of each sync and
        /// after queued discards are cleaned up.
        /// </summary>
        private bool _backupInProgress = false;
        /// <summary>
        /// A "do this for all" conflict choice (DiscardAll or RetryAll) that carries across
        /// SyncFailed events within one sync. It is reset at each sync start and on abort.
        /// </summary>
        private SyncFailureUserResponse? _applyToAll = null;
        /// <summary>
        /// Conflicts whose discard could not be applied during the sync, processed once the storage
        /// raises SyncCompleted.
        /// </summary>
        private readonly List<SyncError> _failedDiscard = new List<SyncError>();

        public SynchronizationController(IProjectManager projectManager, ILogger logger, IAppSettings appSettings, 
            ICloudVersionCheck cloudVersionCheck, IAccountManager subscriptionManager, 
            IProjectImportService projectImportService)
        {
            _projectManager = projectManager;
            _logger = logger;
            _appSettings = appSettings;
            _cloudVersionCheck = cloudVersionCheck;
            _subscriptionManager = subscriptionManager;
            _projectImportService = projectImportService;
            SynchronizationInterval = DefaultSynchronizationInterval;
            _lastCloudVersionNoticeShown.Start();
            // The first automatic sync is due 300 s after construction; every later run re-arms
            // the one-shot timer itself.
            StartTimer(DefaultSynchronizationInterval);
            // Fires first after 1 s and then every 12 s, independently of the one-shot sync timer.
            _pushTimer = new Timer(InvalidateAutomaticPush, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(12));
            // Detached again in Dispose(bool).
            _projectManager.ActiveStorageChanged += OnActiveStorageChanged;
        }

        /// <summary>
        /// Gets or sets the number of seconds between synchronization operations
        /// </summary>
        public int SynchronizationInterval { get; set; }

        /// <summary>
        /// Gets a value indicating whether a synchronization operation is already in progress
        /// </summary>
        public bool SyncInProgress { get; private set; }

        public ISynchronizableDataStorage? ActiveStorage => _projectManager.ActiveStorage;

        public Task SynchronizeAsync()
        {
            return SynchronizeAsync(false);
        }

        /// <summary>
        /// When pushOnly is true only local changes are sent; otherwise a full sync runs. The early
        /// returns before the try block leave the sync timer untouched.
        /// </summary>
        public async Task SynchronizeAsync(bool pushOnly)
        {
            var storage = ActiveStorage;
            if (storage == null)
            {
                return;
            }

            if (storage.IsOfflineOnly)
            {
                _logger.Debug("No need to sync offline only database");
                return;
            }
            
            if (storage.IsBulkOperationStarted)
            {
                _logger.Debug("Deferring sync because a bulk operation is in progress");
                return;
            }

            // Throttling when the user is idle: after more than 12 minutes without activity and
            // with nothing to push, a sync runs only if over an hour has passed and the last sync
            // is over 10 minutes old, or if pulls are pending and the storage is not already
            // syncing. Otherwise the timer is re-armed for 300 s.
            if (ActivityTimer.IsRunning)
            {
                if (ActivityTimer.Elapsed.TotalMinutes > 12 && storage.PendingPushOperations + storage.PendingAttachmentPushOperations < 1)
                {
                    if (ActivityTimer.Elapsed.TotalHours > 1 && storage.LastSync.TotalMinutes > 10)
                    {
                        _logger.Info("Allowing sync to occur even though activity has not been detected for over 1 hour.");
                        // Restarting the activity timer means the next run is throttled again for
                        // 12 minutes unless user activity is detected.
                        ActivityTimer.Restart();
                    }
                    else if (storage.PendingPullOperations > 0)
                    {
                        if (storage.SyncInProgress)
                        {
                            return;
                        }
                        _logger.Info($"Although no user activity, there are {storage.PendingPullOperations} pending pull operations");
                    }
                    else
                    {
                        _logger.Info("User activity has not been detected so sync will be suppressed");
                        StartTimer();
                        return;
                    }

                }
            }
            else
            {
                _logger.Debug("Activity timer is not running so sync throttling will not occur");
            }

            _logger.Debug($"Beginning cloud sync operation. Push only: {pushOnly}");
            // A second call is only logged, not refused, so two runs can overlap.
            if (SyncInProgress)
            {
                _logger.Warn("Sync was already previously in progress");
            }
            SyncInProgress = true;
            var msg = WorkingMessage.Send("SynchronizeAsync");

            try
            {
                _lastSyncAttempt.Restart();
                // Clearing the timer here lets the finally block detect whether any later path
                // scheduled the next run.
                _syncTimer?.Dispose();
                _syncTimer = null;
                var userHasAccess = await _subscriptionManager.ActiveUserHasAccessTo(Scopes.Licensed);
                if (!userHasAccess)
                {
                    _logger.Warn("User does not have a valid license so cloud sync will be skipped");
                    return;
                }

                var cloudVersionAccepted = await _cloudVersionCheck.CheckCloudVersionAsync(false).ConfigureAwait(false);
                if (!cloudVersionAccepted)
                {
                    _logger.Error("Current application version is not compatible with the cloud");
                    // The notice is shown only when the user has not opted out, no earlier notice
                    // is still open, and it is either the first notice or at least 300 s have
                    // passed since the last one.
                    if (!_hideCloudVersionNotice && (_cloudVersionNotice == null || _cloudVersionNotice.IsDismissed) &&
                        (!_hasShownCloudVersionNotice || _lastCloudVersionNoticeShown.Elapsed.TotalSeconds >= DefaultSynchronizationInterval))
                    {
                        _cloudVersionNotice = new UserNotification(
                            "You are using an outdated version of Galsanex which is not compatible with the cloud. You may continue to use Galsanex in local-only mode, but newly created data will not be synchronized to the Cloud. Please upgrade to the latest version.",
                            "App Update Required", NotificationSeverity.Error, NotificationPriority.High, "Don't show this message again");
                        _cloudVersionNotice.SetUserActions(NotificationAction.ForAction(async () =>
                        {
                            // The checkbox is the "Don't show this message again" option. When it
                            // is ticked, notices are suppressed for the rest of this instance's
                            // lifetime.
                            if (_cloudVersionNotice!.CheckBoxIsChecked)
                            {
                                _hideCloudVersionNotice = true;
                                await _appSettings.Save();
                            }

                            _cloudVersionNotice = null;
                        }, "Ok"));
                        await _cloudVersionNotice.Show();
                        _lastCloudVersionNoticeShown.Restart();
                        _hasShownCloudVersionNotice = true;
                    }
                    return;
                }

                // Conflict choices and the backup flag belong to a single sync, so a new run asks
                // again and may create a new backup.
                _applyToAll = null;
                _backupInProgress = false;
                if (pushOnly)
                {
                    await storage.Push();
                }
                else
                {
                    await storage.SynchronizeAsync();
                }

                var dataStorage = (ActiveStorage as IDataStorage);
                // The storage may still report pending work after the call returns. In that case
                // the next sync is brought forward to 10 s instead of 300 s.
                if (dataStorage?.IsInitialized==true && (ActiveStorage?.PendingPullOperations > 0 || ActiveStorage?.PendingPushOperations > 0))
                {
                    _logger.Info("Additional sync is still required");
                    StartTimer(10);
                }
                else
                {
                    StartTimer(DefaultSynchronizationInterval);
                    _logger.Debug("Synchronization operation completed successfully.");
                }

                _lastFailure = null;
                _networkFailCount = 0;
            }
            catch (OperationCanceledException ex)
            {
                _logger.Warn("Synchronization task cancelled");
                // An AbortSyncException comes from the user choosing Abort Sync in a conflict
                // dialog; it waits 600 s and also stops automatic pushes through _lastFailure.
                // Other cancellations retry after 60 s.
                var interval = ex is AbortSyncException
                    ? DefaultSynchronizationInterval * 2
                    : RetrySynchronizationInterval;
                _lastFailure = ex;
                if (_logger.IsDebugEnabled)
                {
                    _logger.Warn(ex.Message, ex);
                }
                else
                {
                    _logger.Warn($"Sync failed, retrying in {interval} seconds");
                }
                StartTimer(interval);
            }
            catch (HttpRequestException ex)
            {
                // Socket errors and Java network errors count toward _networkFailCount, which
                // throttles automatic pushes; any other HTTP error is only logged. All three cases
                // retry after 300 s.
                if (ex.InnerException is SocketException socket)
                {
                    _logger.Warn($"Failed to synchronize due to socket exception: {socket.SocketErrorCode} errorCode: {socket.ErrorCode} {socket.Message}\n{ex.Message}");
                    _networkFailCount++;
                }
                else if (NetworkUtils.IsJavaNetworkException(ex) || NetworkUtils.IsJavaNetworkException(ex.InnerException))
                {
                    _logger.Warn("Could sync failed due to network failure");
                    _networkFailCount++;
                }
                else
                {
                    _logger.Warn("Failed to sync due to HTTP request exception" + Environment.NewLine + ex.Message, ex);
                }

                StartTimer();
            }
            catch (TimeoutException ex)
            {
                _logger.Warn("Sync is taking longer than expected", ex);
                StartTimer();
            }
            catch (WebException ex)
            {
                _logger.Warn($"Sync failed with status: {ex.Status}", ex);
                StartTimer();
            }
            catch (ObjectDisposedException ex)
            {
                _logger.Error("sync aborted due to object being disposed", ex);
                StartTimer();
            }
            catch (AttachmentPushFailedException attachmentPushFailedException)
            {
                _logger.Error("Failed to push attachments", attachmentPushFailedException);
                StartTimer(RetrySynchronizationInterval);
            }
            catch (Exception exception)
            {
                // Network-type errors wrapped in other exception types also count as network
                // failures and retry after 60 s, without any user notice.
                if (NetworkUtils.IsJavaNetworkException(exception) || 
                    exception.InnerException is SocketException ||
                    NetworkUtils.IsJavaNetworkException(exception.InnerException))
                {
                    _logger.Warn("Network connectivity error during sync" + Environment.NewLine + exception.Message);
                    _networkFailCount++;
                    StartTimer(RetrySynchronizationInterval);
                    return;
                }

                _logger.Error("Unhandled cloud sync error", exception);
                HandleUnknownSyncError(exception);
            }
            finally
            {
                SyncInProgress = false;
                msg.Hide();
                // The timer is null here when a path returned without re-arming it, such as a
                // missing license, a rejected cloud version, or an unknown error that
                // HandleUnknownSyncError silenced. The run then reschedules itself after 30 s if
                // pulls remain, otherwise after 300 s.
                if (_syncTimer == null && !storage.IsOfflineOnly)
                {
                    if (storage.PendingPullOperations > 0 || ActiveStorage?.PendingPullOperations > 0)
                    {
                        _logger.Debug("Still more pending pull operations after sync completed");
                        StartTimer(30);
                    }
                    else
                    {
                        StartTimer();
                    }
                }
                else
                {
                    _logger.Debug("Additional sync timer is not necessary");
                }
            }
        }

        /// <summary>
        /// Shows a cancellable progress message while SynchronizeAsync runs on the thread pool, and
        /// polls the given storage every 200 ms to update the status text.
        /// </summary>
        public async Task ManualSync(ISynchronizableDataStorage storage)
        {
            if (_manualSync?.IsShowing == true)
            {
                _logger.Warn("Manual sync already showing");
                return;
            }
            var userHasAccess = await _subscriptionManager.ActiveUserHasAccessTo(Scopes.Licensed);
            if (!userHasAccess)
            {
                await ToastNotification.ShowWarning("An active license is required to sync with the cloud", "License not found");
                return;
            }

            var msg = new ProgressMessage("Manual Cloud Sync...", true);
            // The message is cleared only if it is still the current one, so an older message
            // being hidden cannot clear a newer manual sync.
            msg.Hidden += (sender, _) =>
            {
                if (_manualSync == sender)
                {
                    _manualSync = null;
                }
            };
            _manualSync = msg;
            // Cancel only hides the message; the polling loops below and the background sync keep
            // running.
            msg.CancelCommand = new AsyncCommand(() => msg.Hide());
            await msg.Show();
            var task = Task.Run(async () =>
            {
                try
                {
                    await SynchronizeAsync();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message, ex);
                    await ToastNotification.ShowError("Cloud Synchronization failed");
                }
            });

            try
            {
                var timer = Stopwatch.StartNew();
                var totalPending = storage.PendingPushOperations;
                // Example: 10 pending at start and 4 now gives "Pushing 6 of 10". The loop exits
                // when one or no push remains, or after 2 s if the storage is not syncing; in that
                // second case a connectivity warning is shown.
                while (storage.PendingPushOperations > 1 && !storage.IsOfflineOnly)
                {
                    if (timer.ElapsedMilliseconds > 2000 && !storage.SyncInProgress)
                    {
                        await ToastNotification.ShowWarning("Failed to push to cloud. Make sure you're connected to the internet.", "Cloud Sync Failed");
                        break;
                    }
                    var completed = totalPending - storage.PendingPushOperations;
                    msg.Status = $"Pushing {completed} of {totalPending}";
                    await Task.Delay(200);
                }

                // A short wait gives the background sync time to set the storage's SyncInProgress
                // before the pull loop checks it.
                if (!storage.SyncInProgress)
                {
                    await Task.Delay(100);
                }

                while (storage.SyncInProgress)
                {
                    var total = storage.PendingPullOperations;
                    // More than one pending pull shows the count; otherwise a generic status is
                    // shown.
                    msg.Status = total > 1 ? $"Pulling {total.Value} items" : "Synchronizing with cloud";
                    await Task.Delay(200);
                }

                // Awaiting the task waits for the sync to finish even after the storage stops
                // reporting progress.
                await task;
            }
            catch (Exception ex)
            {
                _logger.Error("Manual sync failed", ex);
                await ToastNotification.ShowError("Cloud sync failed");
            }
            finally
            {
                await msg.Hide();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void OnActiveStorageChanged(object? sender, EventArgs e)
        {
            // Handlers are detached from the previous storage before attaching to the new one. If
            // the new storage is null, nothing is subscribed and _subscribed keeps the old
            // reference.
            if (_subscribed != null)
            {
                _subscribed.Initialized -= ActiveStorage_Initialized;
                _subscribed.SyncFailed -= ActiveStorage_SyncFailed;
            }

            var active = ActiveStorage;
            if (active != null)
            {
                _subscribed = active;
                StartAndMonitorSync();
                active.Initialized += ActiveStorage_Initialized;
            }
        }

        private void ActiveStorage_Initialized(object? sender, EventArgs e)
        {
            StartAndMonitorSync();
        }

        /// <summary>
        /// Called both on storage change and on Initialized. Removing the SyncFailed handler before
        /// adding it keeps exactly one subscription. Offline-only storages get neither a timer nor
        /// failure handling.
        /// </summary>
        private void StartAndMonitorSync()
        {
            if (_subscribed?.IsOfflineOnly == false)
            {
                StartTimer();
                _subscribed.SyncFailed -= ActiveStorage_SyncFailed;
                _subscribed.SyncFailed += ActiveStorage_SyncFailed;
                _logger.Debug("Subscribed to " + _subscribed.ActiveDatabaseName + " sync failures");
            }
        }

        /// <summary>
        /// If users in the same project update the same item, the server item may be updated before
        /// the local change can be pushed to the cloud, resulting in a conflict. This is the handler for that.
        /// </summary>
        /// <param name="sender">The <see cref="ISynchronizableDataStorage"/> instance</param>
        /// <param name="e">The errored item.</param>
        private void ActiveStorage_SyncFailed(object? sender, SyncFailedEventArgs e)
        {
            // Another subscriber may already have dealt with the failures, in which case no dialog
            // is shown.
            if (e.Handled)
            {
                _logger.Warn("Sync error was handled previously");
                return;
            }

            e.AddHandlingTask(() => NotifyUserAndHandleFailures(e), false);
        }

        /// <summary>
        /// Works through the failures one by one and threads the user's choice from each into the
        /// next. Example with 3 failures: the dialogs show counts 3, 2 and 1, and the "apply to
        /// all" checkbox appears only while the count is above 1.
        /// </summary>
        private async Task NotifyUserAndHandleFailures(SyncFailedEventArgs e)
        {
            var failureCount = e.Failures.Count;
            _logger.Debug($"Processing {failureCount} sync failures");
            // Starting from _applyToAll means a DiscardAll or RetryAll chosen in an earlier
            // SyncFailed event of the same sync is applied without asking.
            var userChoice = _applyToAll ?? SyncFailureUserResponse.NotSet;
            foreach (var failure in e.Failures)
            {
                // A failure with the same item, table and status that is already queued for
                // discard is skipped and removed from the count shown to the user.
                if (_failedDiscard.Any(f => f.ItemId == failure.ItemId && f.Error.TableName == failure.Error.TableName && f.Error.Status == failure.Error.Status))
                {
                    _logger.Warn("The handling of error for " + failure.Error.TableName + " " + failure.ItemId + " is already pending");
                    failureCount--;
                    continue;
                }
                // If the user aborts, HandleSyncFailure throws, so the remaining failures are not
                // processed and Handled is not set.
                userChoice = await HandleSyncFailure(failure, failureCount--, userChoice);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Returns the response to apply to the next failure. RetryAll leaves the item queued for
        /// the next push. DiscardAll discards the item with no dialog and no further backup.
        /// Otherwise a blocking dialog is shown.
        /// </summary>
        private async Task<SyncFailureUserResponse> HandleSyncFailure(SyncError syncError, int failureCount, SyncFailureUserResponse lastResponse)
        {
            if (lastResponse == SyncFailureUserResponse.RetryAll)
            {
                _logger.Info("Continuing retry all");
                return SyncFailureUserResponse.RetryAll;
            }

            if (lastResponse == SyncFailureUserResponse.DiscardAll)
            {
                _logger.Info("Continuing discard all");
                await DiscardErroredItem(syncError);
                return lastResponse;
            }

            var newResponse = SyncFailureUserResponse.NotSet;
            var specificItem = ".";
            // The server's message is preferred. When there is none, the item's "name" field, if
            // present, identifies the item instead.
            if (syncError.Message != null)
            {
                specificItem = " because: '" + syncError.Message + "'\n";
            }
            else if (syncError.Error.Item?.TryGetValue("name", out var name) == true)
            {
                specificItem = " on table " + syncError.Error.TableName + " with item name " + name.Value<string>() + ".\n";
            }
            var message = $"Failed to push to the cloud{specificItem}" +
                          $"Unable to automatically resolve conflict.\n\n" +
                          $"Discard: Project backup created; local change discarded to match cloud's state.\n" +
                          $"Retry: Project backup created; push attempted after synchronizing the rest of the project.\n" +
                          $"Abort Sync: Conflict unresolved; sync aborted. Changes won't sync until another attempt.";
            var notification = new BlockingUserNotification(message, "Cloud Sync Failed", NotificationSeverity.Warning,
                NotificationPriority.High);
            if (failureCount > 1)
            {
                notification.CheckBoxMessage = $"Do this for this and all subsequent items ({failureCount})";
            }

            // Each action records the response in the closure variable. Ticking the checkbox also
            // stores DiscardAll or RetryAll in _applyToAll so later events reuse it.
            var discard = NotificationAction.ForAction(async () =>
            {
                if (notification.CheckBoxIsChecked)
                {
                    newResponse = SyncFailureUserResponse.DiscardAll;
                    _applyToAll = newResponse;
                }

                await BackupProject();
                await DiscardErroredItem(syncError);
            }, "Discard");
            var retry = NotificationAction.ForAction(async () =>
            {
                _logger.Info("Retrying sync for errored item");
                if (notification.CheckBoxIsChecked)
                {
                    newResponse = SyncFailureUserResponse.RetryAll;
                    _applyToAll = newResponse;
                }

                await BackupProject();
            }, "Retry");
            var abort = NotificationAction.ForAction(() =>
            {
                _logger.Error("Aborting sync operation");
                newResponse = SyncFailureUserResponse.Abort;
                _applyToAll = null;
            }, "Abort Sync");
            notification.SetUserActions(discard, retry, abort);
            // Awaiting the notification itself waits until the user picks an action. If the dialog
            // closes without an action, NotSet is returned and the next failure asks again.
            await notification.Show();
            await notification;
            _projectManager.ActiveStorage!.App.TrackEvent("unresolvable_conflict", new Dictionary<string, string>
            {
                ["table"] = syncError.Error.TableName,
                ["user_response"] = newResponse.ToString(),
            });
            // After an abort the storage is reinitialized, and the exception propagates to
            // SynchronizeAsync, which waits 600 s and blocks automatic pushes until a later sync
            // succeeds.
            if (newResponse == SyncFailureUserResponse.Abort)
            {
                await ActiveStorage!.Reinitialize();
                throw new AbortSyncException("User chose to abort cloud sync");
            }
            return newResponse;
        }


        /// <summary>
        /// Copies the active database file to a timestamped sibling, then imports the copy silently
        /// as a project. If the import registers a different path, the copy is deleted. A success
        /// toast follows.
        /// </summary>
        private async Task BackupProject()
        {
            if (_backupInProgress)
            {
                _logger.Info("Backup already created");
                return;
            }
            _logger.Warn("Creating project backup");
            // The flag is set before the copy, so a failing copy or import still counts as the
            // backup for this sync.
            _backupInProgress = true;
            var filepath = ActiveStorage!.ActiveDatabasePath;
            var backupDestination = GetBackupFilepath(filepath);
            File.Copy(filepath, backupDestination);

            var dbInfo = await _projectImportService.SilentImportProjectFromFile(new FilePath(backupDestination));
            if (dbInfo.Filepath != backupDestination)
            {
                File.Delete(backupDestination);
            }

            await ToastNotification.ShowSuccess("A project backup snapshot has been created");
        }

        /// <summary>
        /// One-shot handler: it detaches itself first, processes the queued discards newest first
        /// and reinitializes the storage, then resets the conflict state for the next sync.
        /// </summary>
        private async void OnSyncCompletedAfterFailedDiscard(object? sender, SyncCompletedEventArgs e)
        {
            _logger.Warn("Sync completed after failed discards");
            ActiveStorage!.SyncCompleted -= OnSyncCompletedAfterFailedDiscard;
            if (_failedDiscard.Count > 0)
            {
                _logger.Warn($"Project reset still has {_failedDiscard.Count} items to clean up");
                // Reversing processes the most recently queued discard first.
                _failedDiscard.Reverse();
                await CleanupFailedDiscards(_failedDiscard);
                await ActiveStorage.Reinitialize();
            }

            _failedDiscard.Clear();
            _backupInProgress = false;
            _applyToAll = null;
        }

        /// <summary>
        /// Tries every queued discard even after one fails, then shows a single error toast if any
        /// of them failed.
        /// </summary>
        private async Task CleanupFailedDiscards(List<SyncError> failedDiscard)
        {
            var cleanupFailed = false;
            foreach (var error in failedDiscard)
            {
                try
                {
                    _logger.Info($"Cleaning up failed discard of {error.Error.TableName} {error.ItemId}");
                    await error.SafeCancelAndDiscardItemAsync();
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to cleanup user discarded item", e);
                    cleanupFailed = true;
                    _projectManager.ActiveStorage!.App.TrackEvent("discard_conflict_failed", new Dictionary<string, string>()
                    {
                        ["table"] = error.Error.TableName!
                    });
                }
            }

            if (cleanupFailed)
            {
                await ToastNotification.ShowError("You may need to delete your project locally and download it again from the cloud", "Cloud sync completed with errors");
            }
        }

        /// <summary>
        /// Example: "Site.db" becomes "Site - BACKUP yyyyMMdd_HHmmss.db" in the same directory,
        /// using the local time to the second. An input without a directory yields a bare file
        /// name.
        /// </summary>
        private static string GetBackupFilepath(string inputFilePath)
        {
            var directory = Path.GetDirectoryName(inputFilePath) ?? string.Empty;
            var filenameWithoutExt = Path.GetFileNameWithoutExtension(inputFilePath);
            var extension = Path.GetExtension(inputFilePath);
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupFilename = filenameWithoutExt + " - BACKUP " + timestamp + extension;
            return Path.Combine(directory, backupFilename);
        }

        /// <summary>
        /// Accepts the server copy when the server returned the item. Otherwise, or when applying
        /// the server copy throws, the conflict is queued for cleanup after the sync completes.
        /// </summary>
        private async Task DiscardErroredItem(SyncError syncError)
        {
            _logger.Info($"User confirmed item discard: {syncError.Error.Item}");
            try
            {
                // RawResult must contain the item id, which confirms the server response describes
                // this item before it replaces the local one.
                if (syncError.Error.Result != null && syncError.Error.RawResult.Contains(syncError.ItemId))
                {
                    _logger.Warn("Accepting server version and discarding local version");
                    await syncError.Error.CancelAndUpdateItemAsync(syncError.Error.Result);
                    _logger.Info("Successfully discarded change to " + syncError.Error.TableName);
                }
                else
                {
                    _logger.Warn($"Queueing discard of {syncError.Error.TableName} {syncError.ItemId} because foreign keys may prevent deletion");
                    // Detaching before attaching keeps one SyncCompleted handler no matter how
                    // many discards are queued.
                    ActiveStorage!.SyncCompleted -= OnSyncCompletedAfterFailedDiscard;
                    ActiveStorage.SyncCompleted += OnSyncCompletedAfterFailedDiscard;
                    _failedDiscard.Add(syncError);
                }
                _projectManager.ActiveStorage!.App.TrackEvent("discard_conflict", new Dictionary<string, string>
                {
                    ["table"] = syncError.Error.TableName,
                });
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to discard push item: " + syncError.Error.Item);
                // During a conflict-driven backup the failure is expected to be retried by the
                // queued cleanup, so it is logged as fatal only outside a backup.
                if (!_backupInProgress)
                {
                    _logger.Fatal("Tried to discard item but failed.", e);
                }
                _failedDiscard.Add(syncError);
                ActiveStorage!.SyncCompleted -= OnSyncCompletedAfterFailedDiscard;
                ActiveStorage.SyncCompleted += OnSyncCompletedAfterFailedDiscard;
            }
        }

        /// <summary>
        /// Runs every 12 s on the push timer. It starts a sync only for an initialized, idle,
        /// online storage with auto-sync enabled, pending pushes, no prior user abort and an active
        /// license assignment.
        /// </summary>
        private async void InvalidateAutomaticPush(object? state)
        {
            var storage = ActiveStorage;
            if (storage?.IsInitialized != true || storage.SyncInProgress || storage.IsOfflineOnly)
            {
                return;
            }

            if (_appSettings.DisableAutoSync)
            {
                return;
            }

            var pendingPush = (storage.PendingAttachmentPushOperations + storage.PendingPushOperations);
            if (pendingPush <= 0)
            {
                return;
            }

            if (_lastFailure is AbortSyncException)
            {
                _logger.Warn("Automated push sync has been aborted");
                return;
            }

            var account = await _subscriptionManager.RefreshActiveUserAccount();
            if (account?.LicenseAssignments == null || account.LicenseAssignments.All(l => l.Status != AssignmentStatus.Active))
            {
                return;
            }

            // Debounce: a push happens only when the pending count matches the previous tick's
            // value. Example: tick 1 sees 5 against a stored 0 and just records 5; tick 2, 12 s
            // later, sees 5 again and pushes.
            if (_pendingSyncOperations == storage.PendingPushOperations)
            {
                // After more than two network failures, a push is attempted at most once every 5
                // minutes after the last sync attempt.
                if (_networkFailCount > 2)
                {
                    if (_lastSyncAttempt.Elapsed.TotalMinutes < 5)
                    {
                        _logger.Debug($"Skipping auto push, no internet connection {_lastSyncAttempt.Elapsed.TotalMinutes:N1} min");
                        return;
                    }
                }
                _logger.Info($"Found {pendingPush} items to push to cloud");
                _pendingSyncOperations = -1;
                // If the last sync was under 90 seconds ago, only a push runs; otherwise a full
                // sync runs.
                await SynchronizeAsync(storage.LastSync.TotalSeconds < 90);
            }
            else
            {
                _logger.Debug($"Pending operations are still changing. Was: {_pendingSyncOperations} now: {storage.PendingPushOperations}. Awaiting cool down before push");
            }

            // Recorded after the sync returns, so pushes still pending after this sync can trigger
            // another one on the next matching tick.
            _pendingSyncOperations = storage.PendingPushOperations;
        }

        ~SynchronizationController()
        {
            Dispose(false);
        }

        /// <summary>
        /// starts the synchronization timer with the given interval in seconds
        /// </summary>
        private void StartTimer(int interval = DefaultSynchronizationInterval)
        {
            _logger.Debug($"Starting sync timer at interval {interval} seconds");
            _syncTimer?.Dispose();
            _syncTimer = new Timer(OnSyncTick, null, TimeSpan.FromSeconds(interval), TimeSpan.Zero);
        }

        /// <summary>
        /// Runs when the one-shot sync timer fires. With auto-sync disabled it returns without
        /// re-arming the timer, so scheduled syncs stop until another path calls StartTimer.
        /// </summary>
        private async void OnSyncTick(object? state)
        {
            if (_appSettings.DisableAutoSync)
            {
                if (_pendingSyncOperations > 0 || ActiveStorage?.PendingPushOperations > 0 || ActiveStorage?.PendingPullOperations > 0)
                {
                    _logger.Debug("auto-sync disabled");
                }
                return;
            }
            await SynchronizeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Handles an unknown sync exception without repeating the same error notification over and over
        /// on subsequent sync calls.
        /// </summary>
        /// <param name="ex">The unknown exception</param>
        private void HandleUnknownSyncError(Exception ex)
        {
            // Repeated errors will be ignored until a different error occurs
            if (_lastFailure == null || _lastFailure.Message != ex.Message || _lastFailure.GetType() != ex.GetType())
            {
                // Timeouts are never shown to the user and leave the sync timer unarmed;
                // SynchronizeAsync's finally block then reschedules the run.
                if (ex is TimeoutException)
                {
                    _logger.Warn("Silently failing sync timeout exception");
                    return;
                }

                if (ex is HttpRequestException)
                {
                    // Typically the inner exception is a socket exception so we don't want to see two of every different error
                    _logger.Warn("Assuming http exception is network related");
                    _networkFailCount++;
                    // Only the second consecutive network failure produces a notice. The first and
                    // the third onward return silently without recording the failure or re-arming
                    // the timer.
                    if (_networkFailCount != 2)
                    {
                        return;
                    }
                }

                var msg = ex.InnerException?.Message ?? ex.Message;
                // Name-resolution failures are treated as being offline and are not shown to the
                // user.
                if (msg.Contains("remote name could not be resolved"))
                {
                    _logger.Warn("Silently failing cloud sync failure " + ex.Message);
                    return;
                }

                var info = "Failed to synchronize database with cloud. Check internet connection.";
                // A 401 response from the datasync service means an access problem rather than a
                // connectivity one, so the notice text changes.
                if (ex is DatasyncInvalidOperationException {Response.StatusCode: HttpStatusCode.Unauthorized})
                {
                    info =
                        "You don't seem to have access to this project. Please confirm your access level and if you still have problems try logging out and back into your account.";
                }

                ToastNotification.ShowWarning(info, "Cloud Sync Failed").SafeFireAndForget(_logger);
            }

            // Recorded even for repeated errors, so the same error keeps being suppressed until a
            // different one occurs.
            _lastFailure = ex;
            _logger.Warn("Error occurred during synchronization:" + Environment.NewLine + ex.Message);
            if (_logger.IsDebugEnabled)
            {
                _logger.Warn("Unknown sync error:", ex);
            }

            StartTimer(RetrySynchronizationInterval);
        }

        /// <summary>
        /// Timers are disposed only on an explicit Dispose call. Event handlers are detached on
        /// both the Dispose and the finalizer paths.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _syncTimer?.Dispose();
                _pushTimer.Dispose();
            }

            if (_subscribed != null)
            {
                _subscribed.Initialized -= ActiveStorage_Initialized;
                _subscribed.SyncFailed -= ActiveStorage_SyncFailed;
            }

            _projectManager.ActiveStorageChanged -= OnActiveStorageChanged;
            GC.SuppressFinalize(this);
        }
    }
}
