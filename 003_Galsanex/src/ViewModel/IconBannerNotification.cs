/*
 * Adds an app icon to a banner notification and offers static helpers that build one and show it
 * in one call. All constructor arguments except the icon go straight to the base banner. The
 * helpers named for a severity differ only in the severity they pass to the general Send, which
 * awaits Show before handing the notification back so the caller can keep a reference to it.
 */
using Mvvm.Core.Notification;
using System;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.ViewModel
{
    public class IconBannerNotification : BannerNotification
    {
        /// <summary>
        /// The second action and the priority are optional; the icon is stored after the base
        /// constructor has run.
        /// </summary>
        public IconBannerNotification(string message, AppIcon icon, NotificationSeverity severity, NotificationAction action, NotificationAction action2 = null, NotificationPriority notificationPriority = NotificationPriority.Normal) 
        : base(message, severity, action, action2, notificationPriority)
        {
            Icon = icon;
        }

        /// <summary>
        /// Read-only after construction, so a notification's icon cannot change once it is built.
        /// </summary>
        public AppIcon Icon { get; }

        /// <summary>
        /// The returned task completes only after the awaited Show call returns.
        /// </summary>
        public static async Task<IconBannerNotification> Send(string message, AppIcon icon, NotificationSeverity severity, NotificationAction action, NotificationAction action2 = null, NotificationPriority priority = NotificationPriority.Normal)
        {
            var notification = new IconBannerNotification(message, icon, severity, action, action2, priority);
            await notification.Show();
            return notification;
        }

        /// <summary>
        /// Info overload, e.g. Send(msg, icon, action) becomes Send(msg, icon,
        /// NotificationSeverity.Info, action, null, NotificationPriority.Normal).
        /// </summary>
        public static Task<IconBannerNotification> Send(string message, AppIcon icon, NotificationAction action, NotificationAction action2 = null, NotificationPriority priority = NotificationPriority.Normal) 
            => Send(message, icon, NotificationSeverity.Info, action, action2, priority);

        public static Task<IconBannerNotification> SendError(string message, AppIcon icon, NotificationAction action, NotificationAction action2 = null, NotificationPriority priority = NotificationPriority.Normal) 
            => Send(message, icon, NotificationSeverity.Error, action, action2, priority);

        /// <summary>
        /// Success maps to NotificationSeverity.Ok.
        /// </summary>
        public static Task<IconBannerNotification> SendSuccess(string message, AppIcon icon, NotificationAction action, NotificationAction action2 = null, NotificationPriority priority = NotificationPriority.Normal) 
            => Send(message, icon, NotificationSeverity.Ok, action, action2, priority);

        public static Task<IconBannerNotification> SendWarning(string message, AppIcon icon, NotificationAction action, NotificationAction action2 = null, NotificationPriority priority = NotificationPriority.Normal) 
            => Send(message, icon, NotificationSeverity.Warning, action, action2, priority);
    }
}
