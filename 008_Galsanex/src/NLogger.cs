/*
 * Adapts NLog loggers to the app's ILogger interface. Debug, Info and Warn calls pass straight to
 * the wrapped NLog logger. Error and Fatal calls also report to analytics through TrackError or
 * TrackFatalError, attaching a tail of the log file fetched from the provider. The provider is
 * kept in a static field shared by all instances: the constructor taking a provider overwrites it,
 * and the name-only constructor, which NLogger<T> uses, reuses whatever was stored last. The
 * analytics calls are compiled in only when the ANALYTICS symbol is defined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using LorroMex.Logging; using ILogger = LorroMex.Logging.ILogger;
using Microsoft.AppCenter.Crashes;
using NLog;
using Galsanex;

namespace Galsanex
{
    /// <summary>
    /// Generic form whose type NLogProvider.GetLoggerType returns; it names its NLog logger after
    /// T's short type name.
    /// </summary>
    public class NLogger<T> : NLogger
    {
        public NLogger()
            : base(typeof(T).Name)
        {
        }
    }

    public class NLogger : ILogger
    {
        private readonly NLog.ILogger _logger;

        /// <summary>
        /// Static, so it is shared by every NLogger and holds the value from the most recent call
        /// to the two-argument constructor; it is null until such a call.
        /// </summary>
        private static NLogProvider _provider;

        /// <summary>
        /// Looks up the NLog logger by name and pairs it with whichever provider the static field
        /// holds at that moment.
        /// </summary>
        public NLogger(string name)
            : this(NLog.LogManager.GetLogger(name), _provider)
        {
        }

        public NLogger(NLog.ILogger logger, NLogProvider provider)
        {
            _logger = logger;
            _provider = provider;
        }

        public bool IsDebugEnabled
        {
            get { return _logger.IsDebugEnabled; }
        }

        public bool IsErrorEnabled
        {
            get { return _logger.IsErrorEnabled; }
        }

        public bool IsFatalEnabled
        {
            get { return _logger.IsFatalEnabled; }
        }

        public bool IsInfoEnabled
        {
            get { return _logger.IsInfoEnabled; }
        }

        public bool IsWarnEnabled
        {
            get { return _logger.IsWarnEnabled; }
        }

        #region NLog wrappers

        public void Debug(object message)
        {
            _logger.Debug(message);
        }

        public void Debug(object message, Exception exception)
        {
            // NLog takes the exception first, and the message object is turned into text by
            // AsString.
            _logger.Debug(exception, AsString(message));
        }

        public void DebugFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            _logger.Debug(formatProvider, messageFormat, messageParameters);
        }

        public void DebugFormatted(string messageFormat, params object[] messageParameters)
        {
            _logger.Debug(messageFormat, messageParameters);
        }

        public void Error(object message)
        {
            _logger.Error(message);
            TrackError(AsString(message));
        }

        public void Error(object message, Exception exception)
        {
            _logger.Error(exception, AsString(message));
            TrackError(AsString(message), exception);
        }

        public void ErrorFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            _logger.Error(formatProvider, messageFormat, messageParameters);
            // The message is formatted again with the same provider so that analytics receives a
            // plain string.
            TrackError(string.Format(formatProvider, messageFormat, messageParameters));
        }

        public void ErrorFormatted(string messageFormat, params object[] messageParameters)
        {
            _logger.Error(messageFormat, messageParameters);
            // With no provider given, the analytics text is formatted with the invariant culture,
            // so for example 1.5 is written as "1.5" whatever the user's locale.
            TrackError(string.Format(CultureInfo.InvariantCulture, messageFormat, messageParameters));
        }

        public void Fatal(object message)
        {
            _logger.Fatal(message);
            
            TrackFatalError(AsString(message));
        }

        public void Fatal(object message, Exception exception)
        {
            _logger.Fatal(exception, AsString(message));
            
            TrackFatalError(AsString(message), exception);
        }

        public void FatalFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            _logger.Fatal(formatProvider, messageFormat, messageParameters);
            
            TrackFatalError(string.Format(formatProvider, messageFormat, messageParameters));
        }

        public void FatalFormatted(string messageFormat, params object[] messageParameters)
        {
            _logger.Fatal(messageFormat, messageParameters);
            
            TrackFatalError(string.Format(CultureInfo.InvariantCulture, messageFormat, messageParameters));
        }

        public void Info(object message)
        {
            _logger.Info(message);
        }

        public void Info(object message, Exception exception)
        {
            _logger.Info(exception, AsString(message));
        }

        public void InfoFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            _logger.Info(formatProvider, messageFormat, messageParameters);
        }

        public void InfoFormatted(string messageFormat, params object[] messageParameters)
        {
            _logger.Info(messageFormat, messageParameters);
        }

        public void Warn(object message)
        {
            _logger.Warn(message);
        }

        public void Warn(object message, Exception exception)
        {
            _logger.Warn(exception, AsString(message));
        }

        public void WarnFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters)
        {
            _logger.Warn(formatProvider, messageFormat, messageParameters);
        }

        public void WarnFormatted(string messageFormat, params object[] messageParameters)
        {
            _logger.Warn(messageFormat, messageParameters);
        }

        #endregion NLog wrappers

        /// <summary>
        /// ConditionalAttribute removes every call to this method, including evaluation of its
        /// arguments, from builds without the ANALYTICS symbol. When no exception is passed, an
        /// ErrorLogEntryException carrying the message is created so that analytics always gets an
        /// exception. The message is prefixed with ERROR, and the last 500 log lines are attached.
        /// </summary>
        [Conditional("ANALYTICS")]
        private void TrackError(string message, Exception exception = null)
        {
            exception = exception ?? new ErrorLogEntryException(message);
            
            try
            {
                AnalyticsWrapper.TrackError(exception,
                    new Dictionary<string, string>
                    { 
                        { "Logger", _logger.Name },
                        { "Message", "ERROR " + message }
                    },
                    _provider.GetLogFileAttachment(500));
            }
            catch (Exception e)
            {
                // The failure is written straight to the NLog logger rather than through Error, so
                // a failing report cannot trigger another report.
                _logger.Error(e, "An error occurred while tracking error in analytics");
            }
        }

        /// <summary>
        /// Works like TrackError but uses FatalLogEntryException and the FATAL prefix, and attaches
        /// the provider's default tail of 2000 lines.
        /// </summary>
        [Conditional("ANALYTICS")]
        private void TrackFatalError(string message, Exception exception = null)
        {
            exception = exception ?? new FatalLogEntryException(message);
            
            try
            {
                AnalyticsWrapper.TrackError(exception, 
                    new Dictionary<string, string>
                    { 
                        { "Logger", _logger.Name },
                        { "Message", "FATAL " + message }
                    },
                    _provider.GetLogFileAttachment());
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while tracking error in analytics");
            }
        }

        /// <summary>
        /// Returns null for null, the same instance for a string, and ToString() for anything else;
        /// for example, 42 becomes "42".
        /// </summary>
        private static string? AsString(object message)
        {
            var s = message as string;

            if (!(message is string))
            {
                if (message == null)
                {
                    return null;
                }

                s = message.ToString();
            }

            return s;
        }
    }
}
