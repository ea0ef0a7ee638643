/*
 * Gives out Log4NetLogger instances by type or name, and the generic Log4NetLogger<T> types for
 * dependency injection. It also reads the tail of the error log for ILogExtractionService;
 * ExtractLogs throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.IO; using DorneBex.Core.IO;
using LorroMex.Logging;
using log4net;
using Galsanex.Ioc;
using Galsanex.Services;

namespace Galsanex.Wpf
{
    class Log4NetLogProvider : ILoggerProvider, ILogExtractionService
    {
        /// <summary>
        /// Only the short type name is used, so same-named types in different namespaces share one
        /// log4net logger.
        /// </summary>
        public ILogger GetLogger(Type type) => Log4NetLogger.Get(type.Name);
        public ILogger GetLogger(string name) => Log4NetLogger.Get(name);

        public Type GetLoggerType(Type requestingType) => typeof(Log4NetLogger<>).MakeGenericType(requestingType);
        public Type GetLoggerType<T>() => typeof(Log4NetLogger<T>);

        public IEnumerable<string> TailLog(int lines = 2000)
        {
            try
            {
                // Waits up to 100 ms for buffered entries to reach the file before it is read.
                LogManager.Flush(100);
                var logFile = File.ReadAllLines(Locations.ErrorLogFilepath);
                return logFile.AsEnumerable().Reverse().Take(lines).Reverse();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        public Task ExtractLogs(FilePath filePath)
        {
            throw new NotSupportedException();
        }
    }
}
