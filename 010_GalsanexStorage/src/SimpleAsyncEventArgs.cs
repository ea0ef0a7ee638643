using System;
using System.Threading.Tasks;

namespace Galsanex.Storage
{
    /// <summary>
    /// Supplies simple event data containing a Task that can be awaited if needed. This object can be used as an
    /// event to have event handlers add the handling logic to the current event handling task.
    /// </summary>
    public class SimpleAsyncEventArgs : EventArgs
    {
        /// <summary>
        /// Task that can be awaited for when any of the event handlers may add event handling logic.
        /// </summary>
        public Task? HandlingTask { get; protected set; }

        /// <summary>
        /// Allows to add event handling logic to the current event handling task.
        /// </summary>
        /// <param name="func">Function to execute.</param>
        /// <param name="executeSequentially">Set to true if the given function should only be executed after the 
        /// existing event handling task has ended.</param>
        public void AddHandlingTask(Func<Task> func, bool executeSequentially = false)
        {
            var existingTask = HandlingTask;

            // Each call wraps the previous task, so awaiting HandlingTask waits for all work added
            // so far.
            HandlingTask = existingTask == null
                ? func()
                : executeSequentially
                    ? RunSequentially(existingTask, func)
                    : RunConcurrent(existingTask, func);
        }

        private static async Task RunConcurrent(Task existingTask, Func<Task> func)
        {
            // func starts before anything is awaited, so its work runs alongside earlier handlers'
            // work.
            var task = func();
            await Task.WhenAll(existingTask!, task).ConfigureAwait(false);
        }

        private static async Task RunSequentially(Task existingTask, Func<Task> func)
        {
            // func is not invoked until earlier work ends; if that work faults or is cancelled,
            // the exception propagates here and func never runs.
            await existingTask!.ConfigureAwait(false);
            await func().ConfigureAwait(false);
        }
    }
}
