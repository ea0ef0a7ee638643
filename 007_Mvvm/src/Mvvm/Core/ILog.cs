/*
 * Declares a leveled logging contract with five levels: debug, error, fatal, info and warn. Each
 * level has an enabled flag and four write methods. These take a message object, a message with an
 * exception, or formatted text with or without an explicit format provider.
 */
using System;

namespace Mvvm.Core
{
    public interface ILog
    {
        /// <summary>
        /// A caller can read these flags before building a costly message and skip the write when
        /// that level is off.
        /// </summary>
        bool IsDebugEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }

        void Debug(object message);
        void Debug(object message, Exception exception);
        /// <summary>
        /// Formatted variants take a composite format string and its arguments as a params array,
        /// so zero or more values can follow the format.
        /// </summary>
        void DebugFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters);
        /// <summary>
        /// Without a provider argument, the culture used to format the values is left to the
        /// implementation.
        /// </summary>
        void DebugFormatted(string messageFormat, params object[] messageParameters);

        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters);
        void ErrorFormatted(string messageFormat, params object[] messageParameters);

        void Fatal(object message);
        void Fatal(object message, Exception exception);
        void FatalFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters);
        void FatalFormatted(string messageFormat, params object[] messageParameters);

        void Info(object message);
        void Info(object message, Exception exception);
        void InfoFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters);
        void InfoFormatted(string messageFormat, params object[] messageParameters);

        void Warn(object message);
        void Warn(object message, Exception exception);
        void WarnFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters);
        void WarnFormatted(string messageFormat, params object[] messageParameters);
    }
}
