namespace Mvvm.Core.Notification
{
    /// <summary>
    /// Severity, kind and priority values for user notifications.
    /// </summary>
    public enum NotificationSeverity
    {
        Success,
        Normal,
        Warning,
        Error
    }

    public enum NotificationType
    {
        Toast,
        User,
        Banner
    }

    public enum NotificationPriority
    {
        High,
        Normal,
        Low
    }
}
