/*
 * Starts the bundled SQLite provider, then turns on URI filenames for the whole process and logs
 * the result code.
 */
using Microsoft.Extensions.Logging;
using SQLitePCL;

namespace Galsanex.Utils;

public static class SqliteUtils
{
    public static void InitializeSqlite(ILogger logger)
    {
        logger.LogDebug("Initializing SQLite");

        // Use Simple-SQlite's own initialization
        Batteries_V2.Init();

        var result = raw.sqlite3_config(raw.SQLITE_CONFIG_URI, 1);
        logger.LogInformation("Configured SQLite: " + result);
    }
}
