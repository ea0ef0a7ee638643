/*
 * Defines the basic toast: a notification with one optional action and an optional timeout, sent
 * through the hub's toast request. The static Show helpers build a toast, await the send and
 * return the toast; the severity helpers only fix the severity. ShowConfirmation turns a toast
 * into a yes-or-no question by racing the action against any dismissal on one task completion
 * source.
 */
using System;
using System.Threading.Tasks;

namespace Mvvm.Core.Notification
{
    public class ToastNotification : Notification
    {
        public ToastNotification(
            string message,
            string caption = null,
            NotificationSeverity severity = NotificationSeverity.Normal,
            NotificationAction action = null,
            TimeSpan? timeout = null,
            NotificationPriority priority = NotificationPriority.Normal)
            : base(message, caption, severity, priority)
        {
            Action = action;
            Timeout = timeout;

            // Linking the action back lets its auto-dismiss close this toast.
            if (action != null)
                action.Notification = this;
        }

        public NotificationAction Action { get; protected set; }

        /// <summary>
        /// Settable after construction; null means no timeout is given, and this class itself never
        /// acts on the value.
        /// </summary>
        public TimeSpan? Timeout { get; set; }

        public static async Task<ToastNotification> Show(
            string message,
            string caption = null,
            NotificationSeverity severity = NotificationSeverity.Normal,
            NotificationAction notificationAction = null,
            TimeSpan? timeout = null)
        {
            // Priority is not a parameter here, so every toast from these helpers has Normal
            // priority.
            var notification = new ToastNotification(message, caption, severity, notificationAction) { Timeout = timeout };
            await notification.Show();
            return notification;
        }

        public static Task<ToastNotification> ShowError(
            string message, 
            string caption = null, 
            NotificationAction notificationAction = null, 
            TimeSpan? timeout = null) => Show(message, caption, NotificationSeverity.Error, notificationAction, timeout);

        public static Task<ToastNotification> ShowSuccess(
            string message,
            string caption = null,
            NotificationAction notificationAction = null,
            TimeSpan? timeout = null) => Show(message, caption, NotificationSeverity.Success, notificationAction, timeout);

        public static Task<ToastNotification> ShowWarning(
            string message,
            string caption = null,
            NotificationAction notificationAction = null,
            TimeSpan? timeout = null) => Show(message, caption, NotificationSeverity.Warning, notificationAction, timeout);

        /// <summary>
        /// Shows a toast with an "Ok" action: true when the user takes it, false when the toast is
        /// dismissed otherwise.
        /// </summary>
        public static async Task<bool> ShowConfirmation(string message, string caption = null)
        {
            var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Declared before the action so the lambda can capture it. It is assigned at
            // construction below, before Show, so it is already set by the time the user can
            // trigger Ok.
            ToastNotification notification = null;
            // Not auto-dismissed: the answer is set before the dismissal that would answer false.
            var confirm = NotificationAction.ForAction(() =>
            {
                answer.TrySetResult(true);
                notification.Dismiss();
            }, "Ok", false);
            notification = new ToastNotification(message, caption, NotificationSeverity.Normal, confirm);
            // Any dismissal answers false, but TrySetResult ignores it once Ok has answered.
            // Taking Ok sets true, and its Dismiss then raises this handler, whose false is
            // dropped. Closing the toast any other way sets false first.
            notification.DismissRequested += (_, _) => answer.TrySetResult(false);
            await notification.Show();
            // Awaits the user's answer, not just the send, so the call stays pending until Ok is
            // taken or the toast is dismissed.
            return await answer.Task.ConfigureAwait(false);
        }

        public override NotificationType NotificationType => NotificationType.Toast;

        public override async Task Show() => await NotificationHub.SendNotification(this);
    }
}
