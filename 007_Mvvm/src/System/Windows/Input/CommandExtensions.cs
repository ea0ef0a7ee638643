/*
 * Extends ICommand so callers can await execution whatever the command type, raise
 * CanExecuteChanged (posted through the UI dispatcher of Mvvm.Current when it is set), observe
 * CanExecuteChanged as a stream, or wrap the command as a NotificationAction. The Command factory
 * builds AsyncCommand instances. By default it adds a single-execution guard: SingleExecutor drops
 * a call while another is running and makes CanExecute false in the meantime.
 */
using AsyncAwaitBestPractices.MVVM;
using Mvvm.Core.Notification;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using static System.Mvvm;

namespace System.Windows.Input
{
    public static class CommandExtensions
    {
        /// <summary>
        /// AsyncCommand, IAsyncCommand and IAsyncRelayCommand return their own task. Any other ICommand runs
        /// synchronously via Execute(null), so its exceptions surface from this call rather than
        /// from the task.
        /// </summary>
        public static Task ExecuteAsync(this ICommand command)
        {
            if (command is null)
                throw new ArgumentNullException(nameof(command));

            // Cases are tried in order, so a concrete AsyncCommand is matched before the
            // IAsyncCommand interface.
            switch (command)
            {
                case AsyncCommand asyncCommmand:
                    return asyncCommmand.ExecuteAsync();
                case IAsyncCommand asyncCommmand:
                    return asyncCommmand.ExecuteAsync();
                case CommunityToolkit.Mvvm.Input.IAsyncRelayCommand asyncRelayCommand:
                    // Async relay commands get a null parameter, matching the Execute(null)
                    // fallback.
                    return asyncRelayCommand.ExecuteAsync(null);
                default:
                    command.Execute(null);
                    return Task.CompletedTask;
            }
        }

        /// <summary>
        /// The non-generic AsyncCommand and IAsyncCommand cases come before the generic ones, so
        /// those commands run without the argument. Async relay commands are not matched here and
        /// fall through to Execute(argument).
        /// </summary>
        public static Task ExecuteAsync<T>(this ICommand command, T argument)
        {
            if (command is null)
                throw new ArgumentNullException(nameof(command));

            switch (command)
            {
                case AsyncCommand asyncCommmand:
                    return asyncCommmand.ExecuteAsync();
                case AsyncCommand<T> asyncCommmand:
                    return asyncCommmand.ExecuteAsync(argument);
                case IAsyncCommand asyncCommmand:
                    return asyncCommmand.ExecuteAsync();
                case IAsyncCommand<T> asyncCommmand:
                    return asyncCommmand.ExecuteAsync(argument);
                default:
                    command.Execute(argument);
                    return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Only AsyncCommand and IAsyncCommand raise the event; any other command, and null, do
        /// nothing. With an application set, the raise is posted to the UI thread and happens after
        /// this call returns; without one it runs inline on the caller's thread.
        /// </summary>
        public static void InvalidateCanExecute(this ICommand command)
        {
            var application = System.Mvvm.Current;

            if(application is not null)
            {
                application.BeginInvokeOnUI(() => 
                {
                    switch (command)
                    {
                        case AsyncCommand asyncCommmand:
                            asyncCommmand.RaiseCanExecuteChanged();
                            break;
                        case IAsyncCommand asyncCommmand:
                            asyncCommmand.RaiseCanExecuteChanged();
                            break;
                    }
                });
            }
            else
            {
                switch (command)
                {
                    case AsyncCommand asyncCommmand:
                        asyncCommmand.RaiseCanExecuteChanged();
                        break;
                    case IAsyncCommand asyncCommmand:
                        asyncCommmand.RaiseCanExecuteChanged();
                        break;
                }
            }
        }

        /// <summary>
        /// Each subscriber attaches its own handler and gets Unit once per event, on whatever
        /// thread raised it; disposing the subscription detaches the handler.
        /// </summary>
        public static IObservable<Unit> ObserveCanExecuteChanged(this ICommand command)
            => Observable.Create<Unit>(obs =>
            {
                EventHandler handler = (sender, args) =>
                    obs.OnNext(Unit.Default);

                command.CanExecuteChanged += handler;

                return Disposable.Create(() =>
                    command.CanExecuteChanged -= handler);
            });

        public static NotificationAction ToNotificationAction(this ICommand command, string actionMessage)
        {
            if (command is null)
                throw new ArgumentNullException(nameof(command));

            // Null is rejected here, before a NotificationAction is built.
            return new NotificationAction(command, actionMessage, true);
        }
    }
}

namespace Mvvm.Core
{
    public static class Command
    {
        /// <summary>
        /// With singleExecution, a call made while a previous one is still running is dropped
        /// rather than queued, and CanExecute reports false until that run ends.
        /// </summary>
        public static IAsyncCommand<T> Create<T>(Func<T, Task> execute, Func<T, bool> canExecute = null, Action<Exception> onException = null, bool continueOnCapturedContext = false, bool singleExecution = true)
        {
            if (singleExecution)
            {
                var singleExecutor = new SingleExecutor();

                async Task execute_SingleRun(T t)
                {
                    // Execute can be called without checking CanExecute first, so the condition is
                    // checked again here.
                    if (!canExecute_WithCast(canExecute, t)) return;

                    // TryExecute returns false if another run holds the flag; the result is
                    // ignored, so a call that overlaps another simply returns.
                    await singleExecutor.TryExecute(async () => await execute(t));
                }

                bool canExecute_SingleRun(object p) => !singleExecutor.IsExecuting && canExecute_WithCast(canExecute, p);

                return new AsyncCommand<T>(execute_SingleRun, canExecute_SingleRun, onException, continueOnCapturedContext);
            }
            else
            {
                return new AsyncCommand<T>(execute, p => canExecute_WithCast(canExecute, p), onException, continueOnCapturedContext);
            }

            // A parameter that is not a T, null included, reaches canExecute as default(T); for
            // example, Create<int> given "x" calls canExecute(0).
            static bool canExecute_WithCast(Func<T, bool> canExecute, object p)
            {
                if (canExecute is not null)
                {
                    var child = p is T t ? t : default;
                    return canExecute(child);
                }

                return true;
            }
        }
        /// <summary>
        /// The recheck before running passes null to canExecute, while the CanExecute that the
        /// command exposes passes its real parameter.
        /// </summary>
        public static IAsyncCommand Create(Func<Task> execute, Func<object, bool> canExecute = null, Action<Exception> onException = null, bool continueOnCapturedContext = false, bool singleExecution = true)
        {
            if (singleExecution)
            {
                var singleExecutor = new SingleExecutor();

                async Task execute_SingleRun()
                {
                    if (!canExecute_OrTrue(canExecute, null)) return;

                    await singleExecutor.TryExecute(async () => await execute());
                }

                bool canExecute_SingleRun(object p) => !singleExecutor.IsExecuting && canExecute_OrTrue(canExecute, p);

                return new AsyncCommand(execute_SingleRun, canExecute_SingleRun, onException, continueOnCapturedContext);
            }
            else
            {
                return new AsyncCommand(execute, p => canExecute_OrTrue(canExecute, p), onException, continueOnCapturedContext);
            }

            static bool canExecute_OrTrue(Func<object, bool> canExecute, object p)
            {
                return canExecute is null || canExecute(p);
            }
        }
        /// <summary>
        /// The command parameter is ignored; the condition takes no argument.
        /// </summary>
        public static IAsyncCommand Create(Func<Task> execute, Func<bool> canExecute = null, Action<Exception> onException = null, bool continueOnCapturedContext = false, bool singleExecution = true)
        {
            if (singleExecution)
            {
                var singleExecutor = new SingleExecutor();

                async Task execute_SingleRun()
                {
                    if (!canExecute_OrTrue(canExecute)) return;

                    await singleExecutor.TryExecute(async () => await execute());
                }
                bool canExecute_SingleRun(object e) => !singleExecutor.IsExecuting && canExecute_OrTrue(canExecute);

                return new AsyncCommand(execute_SingleRun, canExecute_SingleRun, onException, continueOnCapturedContext);
            }
            else
            {
                return new AsyncCommand(execute, e => canExecute_OrTrue(canExecute), onException, continueOnCapturedContext);
            }

            static bool canExecute_OrTrue(Func<bool> canExecute)
            {
                return canExecute is null || canExecute();
            }
        }

        private sealed class SingleExecutor
        {
            /// <summary>
            /// 0 when idle and 1 while a run is in progress, changed only through Interlocked.
            /// </summary>
            private int _executing;

            /// <summary>
            /// Compare-exchange of 1 with 1 reads the flag atomically without changing it.
            /// </summary>
            public bool IsExecuting => Interlocked.CompareExchange(ref _executing, 1, 1) != 0;

            public async Task<bool> TryExecute(Func<Task> task)
            {
                // Exchange sets the flag and returns its previous value, so only the caller that
                // saw 0 goes on to run the task.
                if (Interlocked.Exchange(ref _executing, 1) != 0) return false;
                try
                {
                    await task();
                    return true;
                }
                finally
                {
                    // Runs even when the task throws, so a failed run does not leave the command
                    // blocked.
                    _ = Interlocked.Exchange(ref _executing, 0);
                }
            }
        }
    }
}
