using Microsoft.Extensions.Logging;
namespace Galsanex.Ioc;

/// <summary>
/// Represents an anonymous root logger without an associated tag.
/// </summary>
internal sealed class RootLogger(ILoggerFactory factory) : ILogger
{
    /// <summary>
    /// Reference to the wrapped ILogger instance.
    /// </summary>
    private readonly ILogger _logger = factory.CreateLogger(string.Empty);

    /// <summary>
    /// Begins a logical operation scope.
    /// </summary>
    /// <typeparam name="TState">The type of the state to begin scope for.</typeparam>
    /// <param name="state">The identifier for the scope.</param>
    public IDisposable BeginScope<TState>(TState state) => this._logger.BeginScope(state);

    /// <summary>
    /// Checks if the given logLevel is enabled.
    /// </summary>
    /// <param name="logLevel">level to be checked.</param>
    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => this._logger.IsEnabled(logLevel);

    /// <summary>
    /// Writes a log entry.
    /// </summary>
    /// <typeparam name="TState">The type of the object to be written.</typeparam>
    /// <param name="logLevel">Entry will be written on this level.</param>
    /// <param name="eventId">Id of the event.</param>
    /// <param name="state">The entry to be written. Can be also an object.</param>
    /// <param name="exception">The exception related to this entry.</param>
    /// <param name="formatter">Function to create a System.String message of the state and exception.</param>
    public void Log<TState>(
        Microsoft.Extensions.Logging.LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception exception,
        Func<TState, Exception, string> formatter)
            => this._logger.Log(logLevel, eventId, state, exception, formatter);
}
