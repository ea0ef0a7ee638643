using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Galsanex.Data;
using Galsanex.Storage;

namespace Galsanex
{
    /// <summary>
    /// Small helpers the shared core calls on strings, values, dictionaries, exceptions and loggers.
    /// </summary>
    public static class CoreExtensions
    {
        public static bool EqualsIgnoreCase(this string text, string other) =>
            string.Equals(text, other, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ordinal containment ignoring case; a null text contains nothing.
        /// </summary>
        public static bool ContainsIgnoreCase(this string text, string value) =>
            text != null && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;

        public static bool IsNumeric(this Type type) =>
            Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type) is >= TypeCode.SByte and <= TypeCode.Decimal;

        public static bool IsFloatingPoint(this Type type) =>
            Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type) is TypeCode.Single or TypeCode.Double or TypeCode.Decimal;

        public static IEnumerable<T> Yield<T>(this T item)
        {
            yield return item;
        }

        public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> create)
        {
            if (!dictionary.TryGetValue(key, out TValue value))
            {
                value = create();
                dictionary[key] = value;
            }
            return value;
        }

        /// <summary>
        /// True for a failed HTTP request or web call, also when it is wrapped in another exception.
        /// </summary>
        public static bool IsNetworkException(this Exception exception) =>
            exception is HttpRequestException or WebException ||
            (exception?.InnerException != null && exception.InnerException.IsNetworkException());

        /// <summary>
        /// Runs the asynchronous handler for each value in turn, the next one starting after the
        /// previous has finished.
        /// </summary>
        public static IDisposable SubscribeAsync<T>(this IObservable<T> source, Func<T, Task> onNext) =>
            source.Select(value => Observable.FromAsync(() => onNext(value))).Concat().Subscribe();

        /// <summary>
        /// Closes the connection, ignoring any error the close throws.
        /// </summary>
        public static async ValueTask TryDisposeAsync(this SQLite.SQLiteAsyncConnection connection)
        {
            try
            {
                await connection.CloseAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // closing is best effort
            }
        }

        public static IDebugLogger ToDebugLogger(this Microsoft.Extensions.Logging.ILogger logger) => new MicrosoftLoggerAdapter(logger);

        public static IDebugLogger ToDebugLogger(this LorroMex.Logging.ILogger logger) => logger as IDebugLogger ?? new LorroMexDebugLoggerAdapter(logger);

        public static void Debug(this Microsoft.Extensions.Logging.ILogger logger, object message, Exception exception = null) => logger.ToDebugLogger().Debug(message, exception);

        public static void Info(this Microsoft.Extensions.Logging.ILogger logger, object message, Exception exception = null) => logger.ToDebugLogger().Info(message, exception);

        public static void Warn(this Microsoft.Extensions.Logging.ILogger logger, object message, Exception exception = null) => logger.ToDebugLogger().Warn(message, exception);

        public static void Error(this Microsoft.Extensions.Logging.ILogger logger, object message, Exception exception = null) => logger.ToDebugLogger().Error(message, exception);
    }
}
