using System;
using System.Diagnostics;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using GARRINIX.Positioning;
using Mvvm.Core.Notification;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Map
{
    /// <summary>
    /// Decorator for a <see cref="IGnssPositionFilter"/> that displays a toast when positions are rejected
    /// </summary>
    public class GnssPositionFilterToastPresenter : IGnssPositionFilter
    {
        private readonly IGnssPositionFilter _filter;

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPositionFilterToastPresenter"/> class.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <exception cref="ArgumentNullException"> If any arguments are <c>null</c>.</exception>
        public GnssPositionFilterToastPresenter(IGnssPositionFilter? filter)
        {
            _filter = filter ?? throw new ArgumentNullException(nameof(filter));
        }

        /// <summary>
        /// The synchronous interface path shows the toast without waiting, so it can never turn a
        /// rejection into an acceptance.
        /// </summary>
        GnssPositionFilterResult IGnssPositionFilter.Filter(GnssPosition position)
        {
            var res = _filter.Filter(position);

            if (res.Rejected)
            {
                ToastNotification.ShowWarning(res.RejectionRationale).SafeFireAndForget();
            }

            return res;
        }

        /// <summary>
        /// Filters the specified position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns><see cref="GnssPositionFilterResult"/> indicating whether the position should be accepted.</returns>
        public async Task<GnssPositionFilterResult> Filter(GnssPosition position)
        {
            // The async path lets the user override a rejection through the toast action.
            var res = _filter.Filter(position);            
            return await WarnOnAccuracyRejection(res);
        }

        /// <summary>
        /// Warns about accuracy rejection.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns>A copy of the given result</returns>
        /// <remarks> Displays a notification toast</remarks>
        public static async Task<GnssPositionFilterResult> WarnOnAccuracyRejection(GnssPositionFilterResult result)
        {
            // Accepted results pass through without any toast.
            if (!result.Rejected)
            {
                return result;
            }

            var taskCompletion = new TaskCompletionSource<bool>();
            bool acceptAnyway = false;
            ToastNotification? notification = null;

            // Invoked by the toast action. It records the override, completes the wait and closes
            // the toast if it is still showing. TrySetResult ignores repeat calls.
            Task ForceAcceptAnyway()
            {
                acceptAnyway = true;
                _ = taskCompletion.TrySetResult(true);
                if (notification?.IsDismissed != true)
                {
                    notification?.Dismiss();
                }
                return Task.CompletedTask;
            }

            notification = await ToastNotification.ShowWarning(result.RejectionRationale, null, new NotificationAction(new AsyncRelayCommand(ForceAcceptAnyway), StringResources.Map_AcceptAnywayAction));

            // If the toast is already gone when ShowWarning returns, the rejection stands and no
            // wait is set up.
            if (notification.IsDismissed)
            {
                return result;
            }

            void notification_DismissRequested(object? o, EventArgs eventArgs)
            {
                // Dismissing the toast completes the wait with false. TrySetResult keeps this from
                // conflicting with an earlier accept.
                _ = taskCompletion.TrySetResult(false);
            }

            try
            {
                notification.DismissRequested += notification_DismissRequested;
                var timer = Stopwatch.StartNew();
                bool rejected;
                // Waits in slices of the toast timeout. The loop stops when the wait returns true,
                // when the toast is dismissed, or once about one minute has passed.
                do
                {
                    rejected = await WaitForAcknowledgement(taskCompletion.Task, notification.Timeout);
                    if (rejected || notification.IsDismissed)
                    {
                        break;
                    }
                } while (timer.Elapsed.TotalMinutes < 1);

                // The toast is closed before returning, so it does not outlive the decision.
                if (!notification.IsDismissed)
                {
                    notification.Dismiss();
                }

                // Only an explicit accept-anyway turns the rejection into an accepted result;
                // timeouts and dismissals return the original rejection.
                if (acceptAnyway)
                {
                    return GnssPositionFilterResult.Accepted;
                }
            }
            finally
            {
                // Unsubscribed in all cases, so a later dismissal cannot reach this completed
                // wait.
                notification.DismissRequested -= notification_DismissRequested;
            }

            return result;
        }

        /// <summary>
        /// Waits for the user's acknowledgment of the inaccurate position.
        /// </summary>
        /// <param name="task">The task that waits for a decision from the user.</param>
        /// <param name="timeout">The duration of the timeout after which the position is selected</param>
        /// <returns>If rejected true; otherwise false</returns>
        private static async Task<bool> WaitForAcknowledgement(Task<bool> task, TimeSpan? timeout = null)
        {
            // Stays true when the timeout elapses before the task completes.
            var rejected = true;

            if (timeout is not null)
            {
                // The delay is not cancelled and keeps running after the task wins; only the first
                // task to finish is used.
                var outcome = await Task.WhenAny(task, Task.Delay(timeout.Value));
                if (outcome == task)
                {
                    rejected = await task;
                }
            }
            else
            {
                rejected = await task;
            }

            return rejected;
        }
    }
}
