/*
 * Implements the library's ILogger by turning every call, at any level, into one text line in a
 * concurrent queue. Every Is*Enabled flag returns true, so the library never skips a message for
 * its level. Overloads without a format provider format with the invariant culture. Each line is
 * built by one private method, and tests read the queue, for example to wait for a reconnection
 * message.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using LorroMex.Logging;

namespace Galsanex.Tests.Gnss;

/// <summary>
/// Test helper: keeps every entry in memory, so a failing test can show what the library logged.
/// </summary>
public sealed class TestLogger : ILogger
{
    /// <summary>
    /// This is a concurrent queue because the library logs from background tasks while a test reads
    /// the entries.
    /// </summary>
    public ConcurrentQueue<string> Entries { get; } = new();

    public bool IsDebugEnabled => true;
    public bool IsErrorEnabled => true;
    public bool IsFatalEnabled => true;
    public bool IsInfoEnabled => true;
    public bool IsWarnEnabled => true;

    public void Debug(object message) => Add("DEBUG", message, null);
    public void Debug(object message, Exception exception) => Add("DEBUG", message, exception);
    public void DebugFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) => Add("DEBUG", string.Format(formatProvider, messageFormat, messageParameters), null);
    /// <summary>
    /// Uses the invariant culture, so numbers in messages come out the same whatever the current
    /// culture is.
    /// </summary>
    public void DebugFormatted(string messageFormat, params object[] messageParameters) => DebugFormatted(CultureInfo.InvariantCulture, messageFormat, messageParameters);
    public void Error(object message) => Add("ERROR", message, null);
    public void Error(object message, Exception exception) => Add("ERROR", message, exception);
    public void ErrorFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) => Add("ERROR", string.Format(formatProvider, messageFormat, messageParameters), null);
    public void ErrorFormatted(string messageFormat, params object[] messageParameters) => ErrorFormatted(CultureInfo.InvariantCulture, messageFormat, messageParameters);
    public void Fatal(object message) => Add("FATAL", message, null);
    public void Fatal(object message, Exception exception) => Add("FATAL", message, exception);
    public void FatalFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) => Add("FATAL", string.Format(formatProvider, messageFormat, messageParameters), null);
    public void FatalFormatted(string messageFormat, params object[] messageParameters) => FatalFormatted(CultureInfo.InvariantCulture, messageFormat, messageParameters);
    public void Info(object message) => Add("INFO", message, null);
    public void Info(object message, Exception exception) => Add("INFO", message, exception);
    public void InfoFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) => Add("INFO", string.Format(formatProvider, messageFormat, messageParameters), null);
    public void InfoFormatted(string messageFormat, params object[] messageParameters) => InfoFormatted(CultureInfo.InvariantCulture, messageFormat, messageParameters);
    public void Warn(object message) => Add("WARN", message, null);
    public void Warn(object message, Exception exception) => Add("WARN", message, exception);
    public void WarnFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) => Add("WARN", string.Format(formatProvider, messageFormat, messageParameters), null);
    public void WarnFormatted(string messageFormat, params object[] messageParameters) => WarnFormatted(CultureInfo.InvariantCulture, messageFormat, messageParameters);

    /// <summary>
    /// Every entry is "LEVEL message exception". With no exception the line simply ends in a space.
    /// </summary>
    private void Add(string level, object message, Exception exception) => Entries.Enqueue($"{level} {message} {exception}");
}
