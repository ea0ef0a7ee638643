using GARRINIX.Devices.Hemisphere;
using System;

namespace GARRINIX.Devices.Commands
{
    /// <summary>
    /// Pairs of values differ only by whether input is left over (Unhandled/UnhandledWithRemainder,
    /// Complete/CompleteWithRemainder), so a check against only one value of a pair misses the
    /// other.
    /// </summary>
    public enum ParseResult
    {
        Unhandled = 0,
        UnhandledWithRemainder = 1,
        Handled = 2, 
        PartiallyHandled = 3,
        Complete = 4,
        CompleteWithRemainder = 5, 
        Failed = 6,
        FailedCommandId = 7,
    }

    public interface IDeviceCommandResult: IDisposable
    {
        Exception Exception { get; }
        /// <summary>
        /// Command is complete. There are 3 outcomes to evaluate: a)Command processed 
        /// and response returned b) Command Timed out, c) Command encountered an Exception.
        /// </summary>
        bool IsComplete { get; }
        /// <summary>
        /// Command is complete, There are 2 outcomes to evaluate: a)Failed command ( a response
        /// matching the command's ResponseID but the content indicates a failure )
        /// or b) !IsComplete but Exception != null. At this point we cannot handle the command,
        /// so this is considered a hard error.
        /// </summary>
        bool HasErrorDecision { get; }
        /// <summary>
        /// Retry is a separate flag and does not follow from IsComplete or HasErrorDecision.
        /// </summary>
        bool Retry { get; }
        /// <summary>
        /// Command is not yet complete, could be responding, or waiting for response
        /// or could have timed out, or encounted an exception.
        /// </summary>
        bool IsPending { get; }
        /// <summary>
        /// This is null when no completion time is available.
        /// </summary>
        TimeSpan? CompletionTime { get; }
        string CommandId { get; }
    }
}
