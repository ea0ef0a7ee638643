/*
 * Forwards every storage-layer log call unchanged to the wrapped LorroMex logger. IsEnabled maps
 * each Microsoft log level onto that logger's own per-level flag. Trace and Debug share the debug
 * flag, Critical uses the fatal flag, and any other level, such as None, reports disabled.
 */
using System;
using Galsanex.Storage;
using Microsoft.Extensions.Logging;

namespace Galsanex.Data
{
    /// <summary>Lets the storage classes, which log through IDebugLogger, write to a LorroMex logger.</summary>
    public sealed class LorroMexDebugLoggerAdapter(LorroMex.Logging.ILogger logger) : DefaultStorageLoggerBase
    {
        public override bool IsEnabled(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Trace or LogLevel.Debug => logger.IsDebugEnabled,
            LogLevel.Information => logger.IsInfoEnabled,
            LogLevel.Warning => logger.IsWarnEnabled,
            LogLevel.Error => logger.IsErrorEnabled,
            LogLevel.Critical => logger.IsFatalEnabled,
            _ => false,
        };

        /// <summary>
        /// Each overload hands the message and exception straight through. Filtering by level is
        /// left to the wrapped logger and is not checked here.
        /// </summary>
        public override void Debug(object message) => logger.Debug(message);
        public override void Debug(object message, Exception exception) => logger.Debug(message, exception);
        public override void Error(object message) => logger.Error(message);
        public override void Error(object message, Exception exception) => logger.Error(message, exception);
        public override void Fatal(object message) => logger.Fatal(message);
        public override void Fatal(object message, Exception exception) => logger.Fatal(message, exception);
        public override void Info(object message) => logger.Info(message);
        public override void Info(object message, Exception exception) => logger.Info(message, exception);
        public override void Warn(object message) => logger.Warn(message);
        public override void Warn(object message, Exception exception) => logger.Warn(message, exception);
    }
}
