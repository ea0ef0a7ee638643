/*
 * Carries one notification of a given kind to the hub's request event handlers.
 */
namespace Mvvm.Core.Notification
{
    public class NotificationEventArgs<T> : AsyncEventArgs
        where T : Notification
    {
        public NotificationEventArgs(T notification)
        {
            Notification = notification;
        }

        public T Notification { get; }
    }
}
