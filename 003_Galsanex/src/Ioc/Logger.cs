/*
 * Builds a typed logger from an injected ILoggerFactory through the base Logger<T>.
 */
using Microsoft.Extensions.Logging;

namespace Galsanex.Ioc;

internal sealed class Logger<T>(ILoggerFactory factory) : Microsoft.Extensions.Logging.Logger<T>(factory);
