/*
 * Bridges Microsoft.Extensions.Logging into the storage's own IDebugLogger methods: Log filters an
 * entry, formats it with the caller's formatter and dispatches it by level to the abstract Info,
 * Warn, Error or Fatal overloads, choosing the overload that carries the exception when one is
 * present. Subclasses supply those methods and IsEnabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Galsanex.Storage
{
    /// <summary>
    /// Baseline Logger class that forwards logs from the ILogger to the appropriate log level.
    /// Inherit from this class if there are any non-supported states. 
    /// </summary>
    public abstract class DefaultStorageLoggerBase : IDebugLogger, ILogger
    {
        public abstract bool IsEnabled(LogLevel logLevel);
        public abstract void Debug(object message);
        public abstract void Debug(object message, Exception exception);
        public abstract void Error(object message);
        public abstract void Error(object message, Exception exception);

        public abstract void Fatal(object message);
        public abstract void Fatal(object message, Exception exception);

        public abstract void Info(object message);
        public abstract void Info(object message, Exception exception);

        public abstract void Warn(object message);
        public abstract void Warn(object message, Exception exception);

        public virtual void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // IsEnabled is asked first, so a disabled level skips filtering and formatting
            // entirely.
            if(!IsEnabled(logLevel))
                return;
            if(logLevel == LogLevel.None)
                return;
            
            // Structured state is dropped when it has no entries or its first key is params; other
            // lists go on to be formatted.
            if (state is IReadOnlyList<KeyValuePair<string, object>> list) //this is used in database calls, we don't want these in the normal debug log
            {
                if(list.Count == 0 || list[0].Key == "params") //ignore log output if we don't have anything named or if it's a db log
                    return;
            }

            var output = formatter(state, exception);
            switch (logLevel)
            {
                // Trace output goes to System.Diagnostics.Trace, bypassing the abstract methods.
                case LogLevel.Trace:
                    Trace.WriteLine(output);
                    break;
                case LogLevel.Information:
                    if(exception == null)
                        Info(output);
                    else
                        Info(output, exception);
                    break;
                case LogLevel.Warning:
                    if(exception == null)
                        Warn(output);
                    else
                        Warn(output, exception);
                    break;
                case LogLevel.Error:
                    if(exception == null)
                        Error(output);
                    else
                        Error(output, exception);
                    break;
                case LogLevel.Critical:
                    if(exception == null)
                        Fatal(output);
                    else
                        Fatal(output, exception);
                    break;
                // Debug entries arriving through ILogger are discarded; Log never calls the
                // abstract Debug methods.
                case LogLevel.Debug:
                    break;
                default:
                    // Any value outside the defined levels throws; None never reaches here because
                    // it returned earlier.
                    throw new ArgumentOutOfRangeException(nameof(logLevel), logLevel, null);
            }
        }

        class FakeScope : IDisposable { public void Dispose() { } }
        /// <summary>
        /// Scopes are not tracked: each call returns a new FakeScope whose Dispose does nothing.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) { return new FakeScope(); }
        
    }
}
