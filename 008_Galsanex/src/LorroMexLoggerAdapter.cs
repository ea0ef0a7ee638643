/*
 * Implements the Microsoft.Extensions.Logging interface by formatting each entry and forwarding it
 * to the wrapped LorroMex logger. Trace and Debug both map to Debug, and Critical maps to Fatal.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Galsanex
{
    /// <summary>
    /// Lets a LorroMex logger stand where a Microsoft.Extensions.Logging logger is asked for
    /// (the user notification service), mapping each log level onto the matching LorroMex call.
    /// </summary>
    internal sealed class LorroMexLoggerAdapter(LorroMex.Logging.ILogger logger) : ILogger
    {
        /// <summary>
        /// Scopes are not supported; every BeginScope gives null.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// None and any unknown level report false.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Trace or LogLevel.Debug => logger.IsDebugEnabled,
            LogLevel.Information => logger.IsInfoEnabled,
            LogLevel.Warning => logger.IsWarnEnabled,
            LogLevel.Error => logger.IsErrorEnabled,
            LogLevel.Critical => logger.IsFatalEnabled,
            _ => false
        };

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The message is formatted before the level is examined, so it is built even for
            // levels that write nothing.
            var message = formatter(state, exception);
            switch (logLevel)
            {
                // Trace falls through to Debug. LogLevel.None matches no case and writes nothing.
                case LogLevel.Trace:
                case LogLevel.Debug: logger.Debug(message, exception); break;
                case LogLevel.Information: logger.Info(message, exception); break;
                case LogLevel.Warning: logger.Warn(message, exception); break;
                case LogLevel.Error: logger.Error(message, exception); break;
                case LogLevel.Critical: logger.Fatal(message, exception); break;
            }
        }
    }
}
