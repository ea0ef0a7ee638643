/*
 * Wraps a command as a choice offered on a notification. The public Command is a new async command
 * around the caller's command: it asks the inner command for CanExecute. When run, it first
 * dismisses the owning notification if autoDismiss is set, then executes the inner command, then
 * raises CommandExecuted, which user notifications use to mark themselves dismissed. Toast and
 * banner code set the owning notification in Notification. Factory methods build the inner command
 * from a synchronous or asynchronous delegate, take an existing command, or make a no-op.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;

namespace Mvvm.Core.Notification
{
    public class NotificationAction
    {
        private readonly ICommand _command;
        private readonly bool _autoDismiss;

        /// <summary>Initializes a new instance of the <see cref="NotificationAction"/> class.</summary>
        /// <param name="command">Async command to execute when action is triggered.</param>
        /// <param name="caption">Action caption to be displayed.</param>
        /// <param name="autoDismiss">A value indicating whether notification should dismiss once action is triggered.</param>
        public NotificationAction(ICommand command, string caption, bool autoDismiss = true)
        {
            // A null command is rejected here as well as in the factories, because CanExecute and
            // Execute call it without a check.
            _command = command ?? throw new ArgumentNullException(nameof(command));
            _autoDismiss = autoDismiss;

            Caption = caption;

            // The wrapper ignores its parameter: CanExecute is forwarded to the inner command with
            // null.
            Command = new AsyncCommand(Execute, _ => CanExecute());
        }

        public event EventHandler CommandExecuted;

        public Notification Notification { get; internal set; }

        public ICommand Command { get; }

        public string Caption { get; }

        /// <summary>
        /// The action a view presents as the default choice (e.g. the one Enter triggers).
        /// </summary>
        public bool IsDefaultAction { get; init; }

        /// <summary>
        /// The action a view styles as destructive.
        /// </summary>
        public bool IsDestructive { get; init; }

        /// <summary>
        /// With no canExecute the command is always executable, because the null-conditional call
        /// yields null and ?? true applies.
        /// </summary>
        public static NotificationAction ForAction(
            Action action,
            string message,
            bool autoDismiss = true,
            Func<bool> canExecute = null,
            bool isDefaultAction = false,
            bool isDestructive = false)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            return new NotificationAction(new AsyncCommand(() =>
            {
                action();

                return Task.CompletedTask;
            }, _ => canExecute?.Invoke() ?? true), message, autoDismiss) { IsDefaultAction = isDefaultAction, IsDestructive = isDestructive };
        }

        public static NotificationAction ForAction(
            Func<Task> action,
            string message,
            bool autoDismiss = true,
            Func<bool> canExecute = null,
            bool isDefaultAction = false,
            bool isDestructive = false)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // The two branches differ only in whether the async command is built with a canExecute
            // delegate; both set the same flags.
            return canExecute == null
                ? new NotificationAction(new AsyncCommand(action), message, autoDismiss) { IsDefaultAction = isDefaultAction, IsDestructive = isDestructive }
                : new NotificationAction(new AsyncCommand(action, _ => canExecute()), message, autoDismiss) { IsDefaultAction = isDefaultAction, IsDestructive = isDestructive };
        }

        public static NotificationAction ForCommand(ICommand command, string message, bool autoDismiss = true)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            return new NotificationAction(command, message, autoDismiss);
        }

        /// <summary>
        /// Auto-dismiss stays on by default, so triggering this action only dismisses its
        /// notification, when one is set, and raises CommandExecuted.
        /// </summary>
        public static NotificationAction NoOp(string message) => new NotificationAction(new AsyncCommand(() => Task.CompletedTask), message);

        private bool CanExecute()
        {
            return _command.CanExecute(null);
        }

        private async Task Execute()
        {
            // Listeners are copied before any await, so a handler that unsubscribes while the
            // command runs is still called this time, and one that subscribes during the run is
            // not.
            var executeListeners = CommandExecuted;

            // Dismissal happens before the command runs. When a current instance exists, the
            // dismissal is only queued through BeginInvokeOnUI and not awaited, so it may run
            // after the command has started.
            if (_autoDismiss)
            {
                var current = System.Mvvm.Current;
                if (current != null)
                    current.BeginInvokeOnUI(() => Notification?.Dismiss());
                else
                    Notification?.Dismiss();
            }

            // ConfigureAwait(false) means CommandExecuted may be raised on a pool thread rather
            // than on the thread that started the action.
            await _command.ExecuteAsync().ConfigureAwait(false);

            executeListeners?.Invoke(this, EventArgs.Empty);
        }
    }
}
