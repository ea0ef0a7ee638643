/*
 * Holds the state that every notification kind shares: text, severity, priority, creation time and
 * a dismissed flag. Changes are announced through two events instead of property notifications:
 * Update raises Changed and Dismiss raises DismissRequested, both with this instance as sender.
 * Subclasses decide how Show delivers the notification.
 */
using System;
using System.Threading.Tasks;

namespace Mvvm.Core.Notification
{
    public abstract class Notification
    {
        protected Notification(string message, string caption, NotificationSeverity severity)
            : this(message, caption, severity, NotificationPriority.Normal)
        {
        }

        protected Notification(string message, string caption, NotificationSeverity severity, NotificationPriority priority)
        {
            Message = message;
            Caption = caption;
            Severity = severity;
            Priority = priority;
            // Local time, taken once at construction; Update does not refresh it.
            TimeStamp = DateTime.Now;
        }

        public abstract NotificationType NotificationType { get; }

        public event EventHandler Changed;

        public event EventHandler DismissRequested;

        public DateTime TimeStamp { get; }

        public string Caption { get; protected set; }

        public bool IsDismissed { get; protected set; }

        public string Message { get; protected set; }

        public NotificationPriority Priority { get; }

        public NotificationSeverity Severity { get; }

        public abstract Task Show();

        public virtual void Dismiss()
        {
            // The flag is set before the event is raised, so handlers already read IsDismissed as
            // true.
            IsDismissed = true;

            RaiseDismissRequested();
        }

        public void Update(string message, string caption)
        {
            Caption = caption;
            Message = message;

            // Updating clears the dismissed flag, so an updated notification counts as live again.
            IsDismissed = false;

            RaiseChanged();
        }

        protected virtual void RaiseChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseDismissRequested()
        {
            DismissRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
