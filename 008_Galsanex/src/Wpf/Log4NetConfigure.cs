/*
 * Sets up log4net at startup. It finds or creates the XML config file, under the settings'
 * ErrorLogsRoot if that is set, or else under the common error-log directory. If no config file
 * exists yet, it writes the bundled release config there. It then picks a writable log file and
 * exposes that path to log4net as the global property "log_path". Last, it loads the config and
 * installs App.Logger, so ConfigureLog4Net has to run before anything logs. As a PatternConverter,
 * the class also writes the base error-log path into layout output.
 */
using LorroMex; using GARRINIX.Android;
using log4net;
using log4net.Config;
using log4net.Util;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Galsanex.Wpf.Properties;
using Resources = Galsanex.Wpf.Properties.Resources;

namespace Galsanex.Wpf
{
    public class Log4NetConfigure : PatternConverter
    {
        private const string Log4NetConfigFileName = "LogConfig";

        [LocalizableAttribute(false)]
        public static void ConfigureLog4Net()
        {
            string logConfigPath;
            // Any failure reading settings or creating the directory falls back to the default
            // path; Trace is used because log4net is not configured yet.
            try
            {
                var settings = Settings.Default;
                string settingsErrorLogsRoot = settings.ErrorLogsRoot;
                if (!string.IsNullOrWhiteSpace(settingsErrorLogsRoot))
                {
                    if (!Directory.Exists(settingsErrorLogsRoot))
                        Directory.CreateDirectory(settingsErrorLogsRoot);
                    logConfigPath = Path.Combine(settingsErrorLogsRoot, GetDefaultFileName());
                }
                else
                    logConfigPath = GetDefaultFilePath();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                logConfigPath = GetDefaultFilePath();
            }

            // An existing config file is left as is, so a changed config on disk wins over the
            // bundled one.
            if (!File.Exists(logConfigPath))
            {
                File.WriteAllText(logConfigPath, Resources.ReleaseLogConfig);
            }

            string logPath = Locations.ErrorLogFilepath;
            // This gets the base path even when the loop below settles on a numbered file instead.
            LoggerAccess.LogFilePath = logPath;

            var newLogPath = logPath;
            const int maxLogNameAttempts = 10;
            int i = 1;
            // Finds a writable log file when the base one is locked. If the base path ends in
            // log.txt, the loop tries log.txt, then log2.txt up to log10.txt, ten attempts in all.
            // After the tenth fails, i reaches 11 and the base path is used anyway.
            while (true)
            {
                if (i > maxLogNameAttempts)
                {
                    newLogPath = Locations.ErrorLogFilepath;
                    break;
                }

                try
                {
                    // OpenWrite creates the file if it is missing and does not truncate it; the
                    // stream is disposed at once because it only probes write access.
                    File.OpenWrite(newLogPath).Dispose();
                    break;
                }
                catch (Exception)
                {
                    i++;
                    // Numbered names keep the directory but always end in ".txt", whatever the
                    // base path's extension.
                    newLogPath = Path.Combine(Path.GetDirectoryName(newLogPath), Path.GetFileNameWithoutExtension(Locations.ErrorLogFilepath) + i + ".txt");
                }
            }

            // Set before XmlConfigurator.Configure, so the property already holds the chosen path
            // when the config is read.
            GlobalContext.Properties["log_path"] = newLogPath;

            XmlConfigurator.Configure(new FileInfo(logConfigPath));
            App.SetLogger(new WpfServiceProvider.Log4NetLoggerProvider().CreateLogger(Resources.AppNameCombined));
            App.Logger.LogInformation("Starting {0}", Resources.AppNameCombined);
        }

        private static string GetDefaultFilePath()
        {
            string errorLogsDirectory = GetErrorLogsDirectory();
            return Path.Combine(errorLogsDirectory, GetDefaultFileName());
        }

        /// <summary>
        /// Each call either creates the common directory or, if it already exists, changes its
        /// permissions again.
        /// </summary>
        private static string GetErrorLogsDirectory()
        {
            string errorLogsDirectory = Locations.ErrorLogsRoot;
            if (!Directory.Exists(errorLogsDirectory))
                Locations.CreateCommonDirectory(errorLogsDirectory);
            else
                Locations.ChangeCommonDirectoryPermissions();
            return errorLogsDirectory;
        }

        private static string GetDefaultFileName() => $"{Log4NetConfigFileName}.xml";

        /// <summary>
        /// Writes the base error-log path, not the numbered one ConfigureLog4Net may have chosen.
        /// </summary>
        public override void Convert(TextWriter writer, object state)
        {
            writer.Write(Locations.ErrorLogFilepath);
        }
    }
}
