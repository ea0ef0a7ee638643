namespace Mvvm.Core.Notification
{
    /// <summary>
    /// A toast with warning severity.
    /// </summary>
    public class ToastNotificationWarning : ToastNotification
    {
        public ToastNotificationWarning(string message, string caption = null)
            : base(message, caption, NotificationSeverity.Warning)
        {
        }
    }
}
