/*
 * Adds one-shot Showing and Hidden continuations to a message, shows a message and waits until it
 * is hidden, and offers null-tolerant activity checks and hiding. Each handler unsubscribes itself
 * before running its continuation.
 */
using System;
using System.Threading.Tasks;

namespace Mvvm.Core
{
    public static class ScreenChangeMessageExtensions
    {
        /// <summary>
        /// Returns the same message so registration can be chained before Show.
        /// </summary>
        public static T AfterHidden<T>(this T message, Func<T, Task> continuation)
            where T : ScreenChangeMessage
        {
            async void Callback(object sender, AsyncEventArgs args)
            {
                // Unsubscribing first means a later Hidden, after a reshow and hide, does not run
                // the continuation again.
                message.Hidden -= Callback;

                await args.HandleAsync(() => continuation(message))
                    .ConfigureAwait(false);
            }

            message.Hidden += Callback;
            return message;
        }

        /// <summary>
        /// The same as the Func&lt;T, Task&gt; form, for a continuation that does its work synchronously.
        /// </summary>
        public static T AfterHidden<T>(this T message, Action<T> continuation)
            where T : ScreenChangeMessage
        {
            // Wraps the action in a task-returning lambda so both overloads share one subscription
            // path.
            return message.AfterHidden(m =>
            {
                continuation(m);
                return Task.CompletedTask;
            });
        }

        public static void AfterShown<T>(this T message, Func<T, Task> continuation)
            where T : ScreenChangeMessage
        {
            async void Callback(object sender, AsyncEventArgs args)
            {
                message.Showing -= Callback;

                await args.HandleAsync(() => continuation(message))
                    .ConfigureAwait(false);
            }

            message.Showing += Callback;
        }

        /// <summary>
        /// Use for modal window to show it and wait before hide operation
        /// </summary>
        /// <remarks>Never run this in the UI thread, it might cause a deadlock</remarks>
        /// <typeparam name="T">instance of ScreenChangeMessage</typeparam>
        /// <param name="message">instance of T</param>
        /// <param name="afterHidden">run this after the message has been hidden</param>
        /// <returns></returns>
        public static async Task ShowDialog<T>(this T message, Func<T, Task> afterHidden = null)
            where T : ScreenChangeMessage
        {
            // The second source exists only when afterHidden is given and completes when that
            // callback ends.
            var hiddenCompletion = new TaskCompletionSource<bool>();
            TaskCompletionSource<bool> afterHiddenCompletion = null;

            void Completion(object sender, EventArgs args)
            {
                message.Hidden -= Completion;

                hiddenCompletion.TrySetResult(true);
            }

            // Subscribed before Show so a Hidden raised while Show is still running still ends the
            // wait.
            message.Hidden += Completion;

            if (afterHidden != null)
            {
                afterHiddenCompletion = new TaskCompletionSource<bool>();
                message.AfterHidden(async m =>
                    {
                        try
                        {
                            await afterHidden(m).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            // Setting the exception first turns the TrySetResult in finally into a
                            // no-op, so the failure reaches the caller through Task.WhenAll.
                            afterHiddenCompletion.TrySetException(e);
                        }
                        finally
                        {
                            afterHiddenCompletion.TrySetResult(true);
                        }
                    }
                );
            }

            // If the message is already showing or requested, Show sends nothing, but the wait
            // below still ends on the next Hidden.
            await message.Show().ConfigureAwait(false);

            if (afterHiddenCompletion != null)
            {
                await Task.WhenAll(hiddenCompletion.Task, afterHiddenCompletion.Task)
                          .ConfigureAwait(false);
            }
            else
            {
                await hiddenCompletion.Task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Null gives false; a screen still showing with a hide pending counts as inactive.
        /// </summary>
        public static bool IsActive<T>(this T message)
            where T : ScreenChangeMessage
        {
            if (message is null)
                return false;

            return message.IsShowing && !message.IsHideRequested;
        }

        public static async Task TryHide<T>(this T message, Action<T> beforeHide = null)
            where T : ScreenChangeMessage
        {
            if (message is null)
                return;

            // Runs even when a hide is already requested, because Hide itself returns early in
            // that case.
            beforeHide?.Invoke(message);

            await message.Hide().ConfigureAwait(false);
        }
    }
}
