using AsyncAwaitBestPractices;
using Microsoft.Extensions.Logging;

namespace System.Threading.Tasks;

/// <summary>
/// Extenders for tasks
/// </summary>
public static class TaskExtensions
{
    /// <summary>
    /// Fire and forget with logging
    /// </summary>
    /// <param name="task"></param>
    /// <param name="logger"></param>
    public static void SafeFireAndForget(this Task task, ILogger? logger)
    {
        // The handler runs only if the task faults; a null logger means the exception is dropped
        // silently. The message is passed as the log template, so braces in it are read as
        // placeholders.
        task.SafeFireAndForget(e => logger?.LogError(e, e.Message));
    }
}
