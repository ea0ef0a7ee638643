/*
 * Wraps a user notification so the code that showed it can either block a thread or await until
 * the user has answered. Two signals share the outcome: a manual-reset event for Wait, and a task
 * completion source behind GetAwaiter, which makes the instance itself awaitable. Dismiss sets
 * both with a false result and the post-command hook sets both with true. Whichever happens first
 * fixes the task result, because later TrySetResult calls are ignored. The static Show helpers
 * mirror UserNotification's and set the actions before the notification is sent.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Mvvm.Core.Notification
{
    /// <summary>
    /// Lets a caller block or await until the user responds. Both the wait handle and the task
    /// complete after an action's command finishes, and a plain dismissal also completes both,
    /// with the task result false.
    /// </summary>
    public sealed class BlockingUserNotification : UserNotification
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting this notification from running inline
        /// inside Dismiss or the command hook, on whatever thread calls TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Manual reset and never reset in this class: once set, every current and later Wait
        /// returns at once.
        /// </summary>
        private readonly ManualResetEventSlim _event = new ManualResetEventSlim(false);

        public BlockingUserNotification(string message, string caption, NotificationSeverity severity, NotificationPriority priority)
            : base(message, caption, severity, priority)
        {
        }

        public BlockingUserNotification(string message, string caption, NotificationSeverity severity)
            : base(message, caption, severity)
        {
        }

        public static async Task<BlockingUserNotification> Show(
            string message,
            string caption,
            NotificationSeverity severity,
            NotificationPriority priority,
            params NotificationAction[] actions)
        {
            var notification = new BlockingUserNotification(message, caption, severity, priority);
            // Throws ArgumentNullException when null is passed explicitly for actions; an empty
            // array keeps the default Ok action.
            notification.SetUserActions(actions);
            await notification.Show();
            return notification;
        }

        public static Task<BlockingUserNotification> ShowError(string message, string caption, params NotificationAction[] actions)
        {
            return Show(message, caption, NotificationSeverity.Error, NotificationPriority.Normal, actions);
        }

        public static Task<BlockingUserNotification> ShowError(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
            => Show(message, caption, NotificationSeverity.Error, priority, actions);

        public static Task<BlockingUserNotification> ShowNormal(string message, string caption, params NotificationAction[] actions)
        {
            return Show(message, caption, NotificationSeverity.Normal, NotificationPriority.Normal, actions);
        }

        public static Task<BlockingUserNotification> ShowNormal(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
            => Show(message, caption, NotificationSeverity.Normal, priority, actions);

        public static Task<BlockingUserNotification> ShowSuccess(string message, string caption, params NotificationAction[] actions)
        {
            return Show(message, caption, NotificationSeverity.Success, NotificationPriority.Normal, actions);
        }

        public static Task<BlockingUserNotification> ShowSuccess(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
            => Show(message, caption, NotificationSeverity.Success, priority, actions);

        public static Task<BlockingUserNotification> ShowWarning(string message, string caption, params NotificationAction[] actions)
        {
            return Show(message, caption, NotificationSeverity.Warning, NotificationPriority.Normal, actions);
        }

        public static Task<BlockingUserNotification> ShowWarning(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
            => Show(message, caption, NotificationSeverity.Warning, priority, actions);

        /// <summary>
        /// Releases threads blocked in Wait when the notification is dismissed without an action.
        /// The awaiter is completed with false here, so an await does not stay pending after a dismissal.
        /// </summary>
        public override void Dismiss()
        {
            // The base marks the notification dismissed and raises DismissRequested before any
            // waiter is released, so event listeners run before blocked threads continue.
            base.Dismiss();

            SignalWaitHandle();

            // TrySetResult rather than SetResult, so a second Dismiss, or a Dismiss after an
            // action has already completed the task with true, does nothing instead of throwing.
            _completion.TrySetResult(false);
        }

        /// <summary>
        /// Lets callers write await notification; the result is whichever of true or false reached
        /// the completion source first.
        /// </summary>
        public TaskAwaiter<bool> GetAwaiter() => _completion.Task.GetAwaiter();

        public void Wait() => _event.Wait();

        /// <summary>
        /// Returns false when the timeout in milliseconds elapses before a signal; -1 waits without
        /// limit, as ManualResetEventSlim defines.
        /// </summary>
        public void Wait(int timeout) => _event.Wait(timeout);

        public void Wait(TimeSpan timeSpan) => _event.Wait(timeSpan);

        protected override void HandlePostCommandExecution()
        {
            // Runs after an action's command has finished and its CommandExecuted has fired. The
            // base marks the notification dismissed, then both waiters are released with true.
            base.HandlePostCommandExecution();

            SignalWaitHandle();

            _completion.TrySetResult(true);
        }

        private void SignalWaitHandle()
        {
            _event.Set();
        }
    }
}
