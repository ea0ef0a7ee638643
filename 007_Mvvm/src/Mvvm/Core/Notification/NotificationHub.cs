/*
 * Connects notifications to whatever shows them, through three static request events, one per
 * kind. Each SendNotification overload rejects null, wraps the notification in event args and
 * raises the matching event. It invokes the handlers through the current instance's
 * InvokeOnUIAsync when one exists and directly otherwise, then awaits WaitForHandlers on those
 * args. The notification classes' Show methods reach these internal overloads, and the static type
 * of the notification passed chooses which overload runs.
 */
using System;
using System.Threading.Tasks;
using Mvvm.Core.ViewModel;

namespace Mvvm.Core.Notification
{
    public static class NotificationHub
    {
        public static bool IsUserNotificationVisible => UserNotificationViewModel.IsNotificationVisible;

        internal static async Task SendNotification(UserNotification userNotification)
        {
            if (userNotification == null)
                throw new ArgumentNullException(nameof(userNotification));

            // Unlike the toast and banner paths, this await uses ConfigureAwait(false), so the
            // code after it may continue off the caller's context.
            await RaiseUserNotificationRequest(new NotificationEventArgs<UserNotification>(userNotification)).ConfigureAwait(false);
        }

        internal static async Task SendNotification(ToastNotification toastNotification)
        {
            if (toastNotification == null)
                throw new ArgumentNullException(nameof(toastNotification));

            await RaiseToastNotificationRequest(new NotificationEventArgs<ToastNotification>(toastNotification));
        }

        internal static async Task SendNotification(BannerNotification bannerNotification)
        {
            if (bannerNotification == null)
                throw new ArgumentNullException(nameof(bannerNotification));

            await RaiseBannerNotificationRequest(new NotificationEventArgs<BannerNotification>(bannerNotification));
        }

        public static event EventHandler<NotificationEventArgs<ToastNotification>> ToastNotificationRequest;

        public static event EventHandler<NotificationEventArgs<UserNotification>> UserNotificationRequest;

        public static event EventHandler<NotificationEventArgs<BannerNotification>> BannerNotificationRequest;

        private static async Task RaiseToastNotificationRequest(NotificationEventArgs<ToastNotification> args)
        {
            // Copied to a local so an unsubscription on another thread between the null check and
            // the call cannot leave a null delegate.
            var handler = ToastNotificationRequest;
            // With no subscriber nothing is shown, and the returned task completes without
            // waiting.
            if (handler != null)
            {
                var current = System.Mvvm.Current;
                if (current != null)
                    await current.InvokeOnUIAsync(() => handler(null, args)).ConfigureAwait(false);
                else
                    handler(null, args);

                // Awaited after the handlers are invoked, so a caller awaiting Show also waits for
                // WaitForHandlers on these same args.
                await args.WaitForHandlers();
            }
        }

        private static async Task RaiseUserNotificationRequest(NotificationEventArgs<UserNotification> args)
        {
            var handler = UserNotificationRequest;
            if (handler != null)
            {
                var current = System.Mvvm.Current;
                if (current != null)
                    await current.InvokeOnUIAsync(() => handler(null, args)).ConfigureAwait(false);
                else
                    handler(null, args);

                await args.WaitForHandlers();
            }
        }

        private static async Task RaiseBannerNotificationRequest(NotificationEventArgs<BannerNotification> args)
        {
            var handler = BannerNotificationRequest;
            if (handler != null)
            {
                var current = System.Mvvm.Current;
                if (current != null)
                    await current.InvokeOnUIAsync(() => handler(null, args)).ConfigureAwait(false);
                else
                    handler(null, args);

                await args.WaitForHandlers();
            }
        }
    }
}
