namespace Mvvm.Core.Notification
{
    /// <summary>
    /// A plain user notification that only shows a message.
    /// </summary>
    public class MessageNotification : UserNotification
    {
        public MessageNotification(string message, string caption = null)
            : base(message, caption, NotificationSeverity.Normal)
        {
        }
    }
}
