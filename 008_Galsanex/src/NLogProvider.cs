/*
 * Supplies NLog-backed loggers and access to the log file. Each logger request first runs
 * EnsureInit, which on first use writes a default NLog config from resources into the error-log
 * directory (unless one is already there), loads it, and sets the LogPath and LogFilename
 * variables. The loggers it hands out are NLogger wrappers that keep a reference to this provider,
 * so error reports can attach the log tail produced by TailLog. ExtractLogs and TailLog both flush
 * NLog before touching the log file.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using LorroMex.IO; using DorneBex.Core.IO;
using LorroMex.Logging; using ILogger = LorroMex.Logging.ILogger;
using Microsoft.AppCenter;
using NLog;
using NLog.Config;
using NLog.Layouts;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex
{
    public class NLogProvider : ILoggerProvider, ILogExtractionService
    {
        public const string ErrorLogConfigFileName = "NLog.config";

        private readonly ILocations _locations;

        public NLogProvider(ILocations locations)
        {
            _locations = locations;
        }

        public Task ExtractLogs(FilePath path)
        {
            // Flush first so entries still buffered reach the file before it is zipped; the log
            // folder is zipped from copies, as the log keeps growing while the zip is written.
            LogManager.Flush();
            return new GalsanexLogExtractor(_locations).ExtractLogs(path);
        }

        public IEnumerable<string> TailLog(int lines = 2000)
        {
            try
            {
                LogManager.Flush();

                return File.ReadAllLines(_locations.ErrorLogFilepath)
                    .Reverse()
                    .Take(lines)
                    .Reverse();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        public ILogger GetLogger(Type type)
        {
            EnsureInit();

            var logger = LogManager.GetLogger(type.Name, type);

            return new NLogger(logger, this);
        }

        public ILogger GetLogger(string name)
        {
            EnsureInit();

            var logger = LogManager.GetLogger(name);

            return new NLogger(logger, this);
        }

        public Type GetLoggerType(Type requestingType)
        {
            EnsureInit();

            return typeof(NLogger<>).MakeGenericType(requestingType);
        }

        /// <summary>
        /// Packs the joined log tail as a single text attachment named after the log file, or
        /// returns null if building it throws.
        /// </summary>
        internal ErrorAttachmentLog[]? GetLogFileAttachment(int lines = 2000)
        {
            try
            {
                var log = string.Join(Environment.NewLine, TailLog(lines));

                return new[]
                {
                    ErrorAttachmentLog.AttachmentWithText(log, Path.GetFileName(_locations.ErrorLogFilepath)),
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void EnsureInit()
        {
            // A configuration already loaded, by this class or any other code, is left untouched,
            // so the steps below only run while NLog has none.
            if (LogManager.Configuration != null)
            {
                return;
            }

            var logDirectory = new DirectoryPath(_locations.ErrorLogsDirectory);
            var configFilePath = logDirectory.CombineWithFilePath(ErrorLogConfigFileName);

            logDirectory.Touch();

            // An existing config file on disk is kept as it is; the resource default is only
            // written when no file exists yet.
            if (!configFilePath.Exists)
            {
                System.IO.File.WriteAllText(configFilePath, Resources.NLog);
            }
            LogManager.Configuration = new XmlLoggingConfiguration(configFilePath);
            LogManager.Configuration.Variables["LogPath"] = new SimpleLayout(_locations.ErrorLogsDirectory);
            LogManager.Configuration.Variables["LogFilename"] = new SimpleLayout("Log.txt");
        }
    }
}
