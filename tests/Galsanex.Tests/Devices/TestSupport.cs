/*
 * Gives the device tests a logger that records every line and a service provider that builds
 * receivers. TestLogger reports every level as enabled and stores each message in a concurrent
 * queue, so receivers that log from background threads can write to it safely. ReceiverServices
 * picks constructor arguments from the parameter count of the type's first public constructor.
 */
using System;
using System.Collections.Concurrent;
using LorroMex;
using LorroMex.Logging;

namespace Galsanex.Tests.Devices;

/// <summary>Logger that keeps the lines, so a failing test can show them.</summary>
public sealed class TestLogger : ILogger
{
    /// <summary>
    /// A concurrent queue, because receivers can log from their own threads while a test is
    /// running.
    /// </summary>
    public ConcurrentQueue<string> Lines { get; } = new();
    /// <summary>
    /// Every level reports as enabled, so nothing a receiver logs is skipped before it reaches Add.
    /// </summary>
    public bool IsDebugEnabled => true;
    public bool IsErrorEnabled => true;
    public bool IsFatalEnabled => true;
    public bool IsInfoEnabled => true;
    public bool IsWarnEnabled => true;
    /// <summary>
    /// Each entry is the level, the message and the exception's message; with no exception the line
    /// ends in an empty field.
    /// </summary>
    private void Add(string level, object message, Exception e = null) => Lines.Enqueue($"{level} {message} {e?.Message}");
    /// <summary>
    /// A null provider leaves string.Format to use the current culture.
    /// </summary>
    private void AddFormatted(string level, IFormatProvider p, string format, object[] args) => Add(level, string.Format(p, format, args));
    public void Debug(object message) => Add("DEBUG", message);
    public void Debug(object message, Exception exception) => Add("DEBUG", message, exception);
    public void DebugFormatted(IFormatProvider p, string f, params object[] a) => AddFormatted("DEBUG", p, f, a);
    public void DebugFormatted(string f, params object[] a) => AddFormatted("DEBUG", null, f, a);
    public void Error(object message) => Add("ERROR", message);
    public void Error(object message, Exception exception) => Add("ERROR", message, exception);
    public void ErrorFormatted(IFormatProvider p, string f, params object[] a) => AddFormatted("ERROR", p, f, a);
    public void ErrorFormatted(string f, params object[] a) => AddFormatted("ERROR", null, f, a);
    public void Fatal(object message) => Add("FATAL", message);
    public void Fatal(object message, Exception exception) => Add("FATAL", message, exception);
    public void FatalFormatted(IFormatProvider p, string f, params object[] a) => AddFormatted("FATAL", p, f, a);
    public void FatalFormatted(string f, params object[] a) => AddFormatted("FATAL", null, f, a);
    public void Info(object message) => Add("INFO", message);
    public void Info(object message, Exception exception) => Add("INFO", message, exception);
    public void InfoFormatted(IFormatProvider p, string f, params object[] a) => AddFormatted("INFO", p, f, a);
    public void InfoFormatted(string f, params object[] a) => AddFormatted("INFO", null, f, a);
    public void Warn(object message) => Add("WARN", message);
    public void Warn(object message, Exception exception) => Add("WARN", message, exception);
    public void WarnFormatted(IFormatProvider p, string f, params object[] a) => AddFormatted("WARN", p, f, a);
    public void WarnFormatted(string f, params object[] a) => AddFormatted("WARN", null, f, a);
}

/// <summary>Creates the receivers the host asks for, as the app's container would.</summary>
public sealed class ReceiverServices : IAppServiceProvider
{
    private readonly ILogger _logger;
    public ReceiverServices(ILogger logger) => _logger = logger;
    /// <summary>
    /// The first constructor returned decides the arguments: one parameter gets only the logger,
    /// anything else gets the logger and null, as the receivers in these tests take.
    /// </summary>
    public object Get(Type type) =>
        type.GetConstructors()[0].GetParameters().Length == 1
            ? Activator.CreateInstance(type, _logger)
            : Activator.CreateInstance(type, _logger, null);
    /// <summary>
    /// The generic overload casts the same instance, so an unsupported type fails with the same
    /// error as Get(Type).
    /// </summary>
    public T Get<T>() => (T)Get(typeof(T));
}
