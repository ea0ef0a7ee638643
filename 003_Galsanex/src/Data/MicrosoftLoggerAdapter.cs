/*
 * Implements both the LorroMex logger interface and IDebugLogger over one
 * Microsoft.Extensions.Logging logger, so both kinds of caller write to the same sink. Each
 * LorroMex level maps to one Microsoft level, with Fatal becoming Critical, and the enabled flags
 * query the wrapped logger with the same mapping. The plain and exception overloads log the
 * message as a single structured value. The Formatted variants build the text with string.Format
 * first and then go through the plain overload of their level. The generic Log, IsEnabled and
 * BeginScope members pass straight through.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Galsanex.Data
{
    /// <summary>Lets code that logs through LorroMex loggers write to a Microsoft.Extensions.Logging logger.</summary>
    public sealed class MicrosoftLoggerAdapter(Microsoft.Extensions.Logging.ILogger logger) : LorroMex.Logging.ILogger, Galsanex.Storage.IDebugLogger
    {
        public bool IsDebugEnabled => logger.IsEnabled(LogLevel.Debug);
        public bool IsErrorEnabled => logger.IsEnabled(LogLevel.Error);
        /// <summary>
        /// Fatal has no Microsoft level of its own, so this flag asks about Critical, the level
        /// that Fatal writes at.
        /// </summary>
        public bool IsFatalEnabled => logger.IsEnabled(LogLevel.Critical);
        public bool IsInfoEnabled => logger.IsEnabled(LogLevel.Information);
        public bool IsWarnEnabled => logger.IsEnabled(LogLevel.Warning);

        /// <summary>
        /// The message is passed as the argument of a fixed "{Message}" template, not as the
        /// template itself, so braces inside a message are never read as placeholders.
        /// </summary>
        public void Debug(object message) => logger.Log(LogLevel.Debug, "{Message}", message);
        public void Debug(object message, Exception exception) => logger.Log(LogLevel.Debug, exception, "{Message}", message);
        /// <summary>
        /// The text is built here, before the wrapped logger sees the level. A format string whose
        /// placeholders go beyond the parameters throws FormatException from string.Format.
        /// </summary>
        public void DebugFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) => Debug(string.Format(formatProvider, messageFormat, messageParameters));
        /// <summary>
        /// With no format provider, string.Format uses the current culture, so numbers and dates in
        /// the text follow it.
        /// </summary>
        public void DebugFormatted(string messageFormat, params object[] messageParameters) => Debug(string.Format(messageFormat, messageParameters));
        public void Error(object message) => logger.Log(LogLevel.Error, "{Message}", message);
        public void Error(object message, Exception exception) => logger.Log(LogLevel.Error, exception, "{Message}", message);
        public void ErrorFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) => Error(string.Format(formatProvider, messageFormat, messageParameters));
        public void ErrorFormatted(string messageFormat, params object[] messageParameters) => Error(string.Format(messageFormat, messageParameters));
        public void Fatal(object message) => logger.Log(LogLevel.Critical, "{Message}", message);
        public void Fatal(object message, Exception exception) => logger.Log(LogLevel.Critical, exception, "{Message}", message);
        public void FatalFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) => Fatal(string.Format(formatProvider, messageFormat, messageParameters));
        public void FatalFormatted(string messageFormat, params object[] messageParameters) => Fatal(string.Format(messageFormat, messageParameters));
        public void Info(object message) => logger.Log(LogLevel.Information, "{Message}", message);
        public void Info(object message, Exception exception) => logger.Log(LogLevel.Information, exception, "{Message}", message);
        public void InfoFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) => Info(string.Format(formatProvider, messageFormat, messageParameters));
        public void InfoFormatted(string messageFormat, params object[] messageParameters) => Info(string.Format(messageFormat, messageParameters));
        public void Warn(object message) => logger.Log(LogLevel.Warning, "{Message}", message);
        public void Warn(object message, Exception exception) => logger.Log(LogLevel.Warning, exception, "{Message}", message);
        public void WarnFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) => Warn(string.Format(formatProvider, messageFormat, messageParameters));
        public void WarnFormatted(string messageFormat, params object[] messageParameters) => Warn(string.Format(messageFormat, messageParameters));
        /// <summary>
        /// Event id, state and formatter go through unchanged, so callers using the Microsoft
        /// interface keep structured state and event ids.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => logger.Log(logLevel, eventId, state, exception, formatter);
        public bool IsEnabled(LogLevel logLevel) => logger.IsEnabled(logLevel);
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => logger.BeginScope(state);
    }
}
