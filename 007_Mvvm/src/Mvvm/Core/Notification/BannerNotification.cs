/*
 * Builds banner notifications, a toast subtype that adds a second and an optional third action and
 * a temporary flag, and hands them to NotificationHub. Every static helper constructs the banner,
 * awaits its instance Show, which raises the hub's banner request, and returns the banner once
 * that await finishes. The severity-named helpers only fix the severity and forward to the general
 * Show. The four-action ShowSuccess is the one path that sets Action3 and IsTemporary. Each action
 * passed in gets its Notification pointed back at the banner, which is what lets an
 * auto-dismissing action close it.
 */
using System.Threading.Tasks;

namespace Mvvm.Core.Notification
{
    public class BannerNotification : ToastNotification
    {
        /// <summary>
        /// Reported as Banner rather than Toast, so code that switches on NotificationType treats
        /// it apart from its base.
        /// </summary>
        public override NotificationType NotificationType => NotificationType.Banner;

        public NotificationAction Action2 { get; }

        /// <summary>
        /// A third action, for banners offering more than two choices.
        /// </summary>
        public NotificationAction Action3 { get; private set; }

        /// <summary>
        /// A temporary banner is closed again by its owner after a short while.
        /// </summary>
        public bool IsTemporary { get; private set; }

        /// <summary>
        /// Passes null for the caption and the timeout, so a banner has neither; the base
        /// constructor links the first action back to this banner.
        /// </summary>
        public BannerNotification(
            string message,
            NotificationSeverity severity,
            NotificationAction action,
            NotificationAction action2 = null,
            NotificationPriority priority = NotificationPriority.Normal)
            : base(message, null, severity, action, null, priority)
        {
            Action2 = action2;

            // A null second action is allowed and is simply left unset.
            if (action2 != null)
                action2.Notification = this;
        }

        public static async Task<BannerNotification> Show(
            string message,
            NotificationSeverity severity,
            NotificationAction action,
            NotificationAction action2 = null,
            NotificationPriority priority = NotificationPriority.Normal)
        {
            // The returned banner is the same instance the hub handlers received, so callers can
            // later Update or Dismiss it.
            var notification = new BannerNotification(message, severity, action, action2, priority);
            await notification.Show();
            return notification;
        }

        public static Task<BannerNotification> Show(
            string message,
            NotificationAction action,
            NotificationAction action2 = null,
            NotificationPriority priority = NotificationPriority.Normal) => Show(message, NotificationSeverity.Normal, action, action2, priority);

        public static Task<BannerNotification> ShowError(
            string message,
            NotificationAction action,
            NotificationAction action2 = null,
            NotificationPriority priority = NotificationPriority.Normal) => Show(message, NotificationSeverity.Error, action, action2, priority);

        public static Task<BannerNotification> ShowSuccess(
            string message,
            NotificationAction action,
            NotificationAction action2 = null,
            NotificationPriority priority = NotificationPriority.Normal) => Show(message, NotificationSeverity.Success, action, action2, priority);

        /// <summary>
        /// The only overload that fills Action3 and IsTemporary. Here action2 and action3 have no
        /// defaults, so a call with only two actions still resolves to the shorter ShowSuccess.
        /// </summary>
        public static async Task<BannerNotification> ShowSuccess(
            string message,
            NotificationAction action,
            NotificationAction action2,
            NotificationAction action3,
            NotificationPriority priority = NotificationPriority.Normal,
            bool isTemporary = false)
        {
            // Both properties have private setters, so this object initializer is the only place
            // they get values. It runs before Show, so handlers already see them set.
            var notification = new BannerNotification(message, NotificationSeverity.Success, action, action2, priority)
            {
                Action3 = action3,
                IsTemporary = isTemporary
            };
            // The constructor only links action and action2, so the third action's back-reference
            // is set here; without it, an auto-dismissing third action would have no banner to
            // dismiss.
            if (action3 != null)
                action3.Notification = notification;
            await notification.Show();
            return notification;
        }

        public static Task<BannerNotification> ShowWarning(
            string message,
            NotificationAction action,
            NotificationAction action2 = null,
            NotificationPriority priority = NotificationPriority.Normal) => Show(message, NotificationSeverity.Warning, action, action2, priority);

        /// <summary>
        /// Passing this as a BannerNotification picks the banner overload of SendNotification, so
        /// BannerNotificationRequest fires instead of ToastNotificationRequest.
        /// </summary>
        public override async Task Show() => await NotificationHub.SendNotification(this);

        private void AutoDismiss() => Dismiss();
    }
}
