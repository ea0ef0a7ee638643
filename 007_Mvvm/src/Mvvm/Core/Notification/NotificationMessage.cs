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
        Error,
        Critical,
        Info,
        Information,
        Notice,
        Ok,
        Question
    }

    public enum NotificationType
    {
        Toast,
        User,
        Banner,
        Ask,
        System,
        UserAction
    }

    /// <remarks>A lower value is a higher priority; High stays the default (0).</remarks>
    public enum NotificationPriority
    {
        Critical = -2,
        Required = -1,
        High,
        Medium,
        Normal,
        Low
    }
}
