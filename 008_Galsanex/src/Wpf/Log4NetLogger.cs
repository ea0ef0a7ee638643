/*
 * Adapts a log4net ILog to the app's ILogger. Debug, Info and Warn pass straight through. Error
 * and Fatal also report to App Center through AnalyticsWrapper.TrackError, with the logger name,
 * the message and a tail of the error log attached. When no exception is given, the report carries
 * an ErrorLogEntryException or FatalLogEntryException built from the message. The ANALYTICS symbol
 * defined here keeps the [Conditional] tracking calls compiled into this file.
 * GetLogFileAttachment is also the attachment source AnalyticsWrapper registers for crash reports,
 * and Log4NetLogger<T> names its logger after T.
 */
#define ANALYTICS

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LorroMex.Logging;
using log4net;
using Microsoft.AppCenter.Crashes;

namespace Galsanex.Wpf
{
    public class Log4NetLogger : ILogger
    {
        /// <summary>
        /// Used by the parameterless constructor and whenever a null or empty name is passed.
        /// </summary>
        private const string DefaultDeviceLoggerName = "Device";
        private readonly ILog _logger;

        public Log4NetLogger() : this(DefaultDeviceLoggerName) { }
        public Log4NetLogger(ILog logger) { _logger = logger; }
        public Log4NetLogger(Type type) { _logger = LogManager.GetLogger(type.Name); }
        public Log4NetLogger(string loggerName) { _logger = LogManager.GetLogger(string.IsNullOrEmpty(loggerName) ? DefaultDeviceLoggerName : loggerName); }

        public bool IsDebugEnabled => _logger.IsDebugEnabled;
        public bool IsErrorEnabled => _logger.IsErrorEnabled;
        public bool IsFatalEnabled => _logger.IsFatalEnabled;
        public bool IsInfoEnabled => _logger.IsInfoEnabled;
        public bool IsWarnEnabled => _logger.IsWarnEnabled;

        public void Debug(object message) { _logger.Debug(message); }
        public void Debug(object message, Exception exception) { _logger.Debug(message, exception); }

        public void DebugFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) { _logger.DebugFormat(formatProvider, messageFormat, messageParameters); }
        /// <summary>
        /// Without a provider, the message is formatted with the invariant culture.
        /// </summary>
        public void DebugFormatted(string messageFormat, params object[] messageParameters) { _logger.DebugFormat(CultureInfo.InvariantCulture, messageFormat, messageParameters); }

        public void Error(object message)
        {
            _logger.Error(message);
            // The entry is written to log4net before the report is attempted, and a reporting
            // failure never reaches the caller.
            TrackError(AsString(message));
        }
        public void Error(object message, Exception exception)
        {
            _logger.Error(message, exception);
            TrackError(AsString(message), exception: exception);
        }

        public void ErrorFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            _logger.ErrorFormat(formatProvider, messageFormat, messageParameters);
            // The message is formatted a second time here so the report carries the finished text.
            TrackError(string.Format(formatProvider, messageFormat, messageParameters));
        }
        public void ErrorFormatted(string messageFormat, params object[] messageParameters)
        {
            _logger.ErrorFormat(messageFormat, messageParameters);
            TrackError(string.Format(CultureInfo.InvariantCulture, messageFormat, messageParameters));
        }

        public void Fatal(object message)
        {
            _logger.Fatal(message);
            TrackFatalError(AsString(message));
        }
        public void Fatal(object message, Exception exception)
        {
            _logger.Fatal(message, exception);
            TrackFatalError(AsString(message), exception: exception);
        }

        public void FatalFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            _logger.FatalFormat(formatProvider, messageFormat, messageParameters);
            TrackFatalError(string.Format(formatProvider, messageFormat, messageParameters));
        }
        public void FatalFormatted(string messageFormat, params object[] messageParameters)
        {
            _logger.FatalFormat(messageFormat, messageParameters);
            TrackFatalError(string.Format(CultureInfo.InvariantCulture, messageFormat, messageParameters));
        }

        public void Info(object message) { _logger.Info(message); }
        public void Info(object message, Exception exception) { _logger.Info(message, exception); }

        public void InfoFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) { _logger.InfoFormat(formatProvider, messageFormat, messageParameters); }
        public void InfoFormatted(string messageFormat, params object[] messageParameters) { _logger.InfoFormat(messageFormat, messageParameters); }

        public void Warn(object message) { _logger.Warn(message); }
        public void Warn(object message, Exception exception) { _logger.Warn(message, exception); }

        public void WarnFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) { _logger.WarnFormat(formatProvider, messageFormat, messageParameters); }
        public void WarnFormatted(string messageFormat, params object[] messageParameters) { _logger.WarnFormat(messageFormat, messageParameters); }

        public static ILogger Get<T>() => new Log4NetLogger(typeof(T));
        public static ILogger Get(string loggername) => new Log4NetLogger(loggername);

        /// <summary>
        /// Reading backwards and inserting each line at the front restores file order. The limit is
        /// checked after adding, so up to lines + 1 lines are kept: 501 for 500. On any failure the
        /// only attachment is the exception message, named "error.txt".
        /// </summary>
        public static ErrorAttachmentLog[] GetLogFileAttachment(int lines = 2000)
        {
            try
            {
                var sb = new StringBuilder();
                int count = 0;
                foreach (var line in File.ReadLines(Locations.ErrorLogFilepath).Reverse())
                {
                    sb.Insert(0, line + Environment.NewLine);
                    count++;
                    if (count > lines)
                        break;
                }
                string logText = sb.ToString();
                return new[] { ErrorAttachmentLog.AttachmentWithText(logText, Path.GetFileName(Locations.ErrorLogFilepath)) };
            }
            catch (Exception ex)
            {
                return new[] { ErrorAttachmentLog.AttachmentWithText(ex.Message, "error.txt") };
            }
        }

        /// <summary>
        /// A null message stays null; a non-string is turned into text with ToString.
        /// </summary>
        private static string AsString(object message) => message as string ?? message?.ToString();

        /// <summary>
        /// Calls to this method are compiled in only where ANALYTICS is defined, as it is at the
        /// top of this file.
        /// </summary>
        [Conditional("ANALYTICS")]
        void TrackError(string message, Exception exception = null)
        {
            // Crashes.TrackError takes an exception, so a plain error message is wrapped in one.
            if (exception == null)
                exception = new ErrorLogEntryException(message);

            try
            {
                // Error reports attach 500 lines of log; fatal reports below use the default 2000.
                AnalyticsWrapper.TrackError(
                    exception,
                    new Dictionary<string, string>
                    {
                        { "Logger", _logger.Logger.Name },
                        { "Message", "ERROR " + message }
                    },
                    GetLogFileAttachment(500)
                    );
            }
            catch (Exception ex)
            {
                // Logs through log4net directly rather than this.Error, so a tracking failure
                // doesn't start another tracking attempt.
                _logger.Error("An error occurred while tracking error in analytics", ex);
            }
        }

        [Conditional("ANALYTICS")]
        void TrackFatalError(string message, Exception exception = null)
        {
            // As in TrackError, a message-only fatal entry is wrapped so it can go through
            // Crashes.TrackError.
            if (exception == null)
                exception = new FatalLogEntryException(message);

            try
            {
                AnalyticsWrapper.TrackError(
                    exception,
                    new Dictionary<string, string>
                    {
                        { "Logger", _logger.Logger.Name },
                        { "Message", "FATAL " + message }
                    },
                    GetLogFileAttachment()
                    );
            }
            catch (Exception ex)
            {
                // Same direct log4net call as in TrackError, for the same reason.
                _logger.Error("An error occurred while tracking error in analytics", ex);
            }
        }
    }

    /// <summary>
    /// The type Log4NetLogProvider.GetLoggerType hands out; the logger is named after T's short
    /// name.
    /// </summary>
    public class Log4NetLogger<T> : Log4NetLogger
    {
        public Log4NetLogger() : base(typeof(T)) { }
    }
}
