/*
 * Process-wide, settable log file path that stays null until something assigns it.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Galsanex
{
    public static class LoggerAccess
    {
        public static string? LogFilePath { get; set; }
    }
}
