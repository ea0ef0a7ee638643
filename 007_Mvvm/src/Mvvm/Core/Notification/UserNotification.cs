/*
 * Models a dialog-like notification with a list of actions, an optional checkbox and a processing
 * flag. When no user actions are set, Actions falls back to a default Ok action that belongs to
 * this instance. Every action in either list has its CommandExecuted wired to WhenCommandExecutes,
 * which calls the overridable HandlePostCommandExecution to mark the notification dismissed.
 * SetUserActions replaces the current list, detaching the old handlers first, and raises Changed.
 * The static helpers build the notification, set its actions, send it through the hub and return
 * it; the Action-taking overloads wrap a plain delegate in one button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Mvvm.Core.Notification
{
    public class UserNotification : Notification
    {
        /// <summary>
        /// Actions supplied by the caller; while this list is empty, Actions exposes the default
        /// list instead.
        /// </summary>
        private readonly List<NotificationAction> _actions = new List<NotificationAction>();
        /// <summary>
        /// Created per instance, so subscribing WhenCommandExecutes to this Ok affects only this
        /// notification.
        /// </summary>
        private readonly List<NotificationAction> _defaultActions = new List<NotificationAction> { NotificationAction.NoOp("Ok") };
        private bool _processing;

        public UserNotification(string message, string caption, NotificationSeverity severity, NotificationPriority priority)
            : base(message, caption, severity, priority)
        {
            // Every constructor wires the default Ok once, so pressing it marks the notification
            // dismissed even when no user actions are set.
            AttachDefaultCommands();
        }

        public UserNotification(
            string message,
            string caption,
            NotificationSeverity severity = NotificationSeverity.Normal,
            NotificationPriority priority = NotificationPriority.Normal,
            string checkBoxMessage = null,
            params NotificationAction[] actions)
            : base(message, caption, severity, priority)
        {
            CheckBoxMessage = checkBoxMessage;

            // A params array is null only when null is passed in explicitly; passing no arguments
            // gives an empty array. An empty array still shows the default "Ok" button, which is
            // wired to WhenCommandExecutes like in the other constructors.
            AttachDefaultCommands();
            if (actions != null)
            {
                SetUserActions(actions);
            }
        }

        public UserNotification(string message, string caption, NotificationSeverity severity)
            : base(message, caption, severity)
        {
            AttachDefaultCommands();
        }

        /// <summary>
        /// Each read makes a new wrapper, but it is a view over the live list, so a collection
        /// fetched earlier reflects later SetUserActions calls. The default Ok stays wired but is
        /// not listed while user actions exist.
        /// </summary>
        public ReadOnlyCollection<NotificationAction> Actions => _actions.Count > 0 ? new ReadOnlyCollection<NotificationAction>(_actions) : new ReadOnlyCollection<NotificationAction>(_defaultActions);

        public bool Processing
        {
            get => _processing;
            set
            {
                // Raises Changed on every set, even when the value is unchanged.
                _processing = value;
                RaiseChanged();
            }
        }
        public string CheckBoxMessage { get; set; }

        public bool CheckBoxIsChecked { get; set; }

        private void AttachDefaultCommands() => _defaultActions[0].CommandExecuted += WhenCommandExecutes;

        public static async Task<UserNotification> Show(
            string message,
            string caption,
            NotificationSeverity severity,
            NotificationPriority priority,
            params NotificationAction[] actions)
        {
            var notification = new UserNotification(message, caption, severity, priority);
            // SetUserActions throws ArgumentNullException on an explicit null array; an empty one
            // leaves the default Ok in Actions.
            notification.SetUserActions(actions);
            await notification.Show();
            return notification;
        }

        /// <summary>
        /// Asks the user to acknowledge the message: true for "Ok", false for "Cancel".
        /// </summary>
        public static async Task<bool> ShowAcknowledge(string message, string caption)
        {
            // The delegate of Ok sets this local flag; Cancel does nothing, so the flag stays
            // false.
            var acknowledged = false;
            var notification = await BlockingUserNotification.ShowNormal(message, caption,
                NotificationAction.ForAction(() => acknowledged = true, "Ok"),
                NotificationAction.NoOp("Cancel"));
            // The second await is on the notification itself: the first only waited for the send,
            // this one for its task to be completed by a dismissal or a finished command.
            await notification;
            return acknowledged;
        }

        public static Task<UserNotification> ShowError(string message, string caption, params NotificationAction[] actions)
        {
            return Show(message, caption, NotificationSeverity.Error, NotificationPriority.Normal, actions);
        }

        public static Task<UserNotification> ShowError(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
            => Show(message, caption, NotificationSeverity.Error, priority, actions);

        /// <summary>
        /// A null buttonText gives the label Ok; the single action replaces the default Ok rather
        /// than being added next to it.
        /// </summary>
        public static Task<UserNotification> ShowError(string message, string caption, Action action, string buttonText = null)
            => ShowError(message, caption, NotificationAction.ForAction(action, buttonText ?? "Ok"));

        public static Task<UserNotification> ShowNormal(string message, string caption, params NotificationAction[] actions)
        {
            return Show(message, caption, NotificationSeverity.Normal, NotificationPriority.Normal, actions);
        }

        public static Task<UserNotification> ShowNormal(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
            => Show(message, caption, NotificationSeverity.Normal, priority, actions);

        public static Task<UserNotification> ShowNormal(string message, string caption, Action action, string buttonText = null)
            => ShowNormal(message, caption, NotificationAction.ForAction(action, buttonText ?? "Ok"));

        public static Task<UserNotification> ShowSuccess(string message, string caption, params NotificationAction[] actions)
        {
            return Show(message, caption, NotificationSeverity.Success, NotificationPriority.Normal, actions);
        }

        public static Task<UserNotification> ShowSuccess(string message, string caption, Action action, string buttonText = null)
            => ShowSuccess(message, caption, NotificationAction.ForAction(action, buttonText ?? "Ok"));

        public static Task<UserNotification> ShowSuccess(string message, string caption, NotificationPriority priority, params NotificationAction[] actions)
            => Show(message, caption, NotificationSeverity.Success, priority, actions);

        public static Task<UserNotification> ShowWarning(string message, string caption, params NotificationAction[] actions)
        {
            return Show(message, caption, NotificationSeverity.Warning, NotificationPriority.Normal, actions);
        }

        public static Task<UserNotification> ShowWarning(string message, string caption, NotificationPriority priority, params NotificationAction[] actions) 
            => Show(message, caption, NotificationSeverity.Warning, priority, actions);

        public static Task<UserNotification> ShowWarning(string message, string caption, Action action, string buttonText = null)
            => ShowWarning(message, caption, NotificationAction.ForAction(action, buttonText ?? "Ok"));

        public override NotificationType NotificationType => NotificationType.User;

        /// <summary>
        /// Passing this as a UserNotification picks the user overload of SendNotification, also for
        /// BlockingUserNotification instances.
        /// </summary>
        public override async Task Show() => await NotificationHub.SendNotification(this);

        public void ClearActions()
        {
            // Handlers are removed before the list is cleared, so a replaced action that is
            // triggered later no longer marks this notification dismissed.
            foreach (var action in _actions)
            {
                action.CommandExecuted -= WhenCommandExecutes;
            }

            _actions.Clear();
        }

        public void SetUserActions(params NotificationAction[] actions)
        {
            if (actions == null)
                throw new ArgumentNullException(nameof(actions));

            // Clearing first makes the call a replacement, not an append: SetUserActions(a, b)
            // followed by SetUserActions(c) leaves only c.
            ClearActions();

            foreach (var action in actions)
            {
                action.CommandExecuted += WhenCommandExecutes;
                _actions.Add(action);
            }

            // Raised even for an empty array, after which Actions switches back to the default Ok.
            RaiseChanged();
        }

        /// <summary>
        /// Only sets the flag; it raises neither DismissRequested nor Changed, so listeners to
        /// those events are not told. BlockingUserNotification overrides it to release its waiters.
        /// </summary>
        protected virtual void HandlePostCommandExecution() => IsDismissed = true;

        private void WhenCommandExecutes(object sender, EventArgs e) => HandlePostCommandExecution();
    }
}
