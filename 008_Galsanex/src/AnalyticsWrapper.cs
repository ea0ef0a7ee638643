/*
 * Forwards analytics events and errors to App Center and writes each event to the logger. Enable
 * starts App Center once and registers a callback that attaches the tail of the error log to crash
 * reports. Log reads are throttled by a stopwatch shared by all instances, and any failure while
 * reading is returned as a text attachment instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LorroMex;
using LorroMex.Logging;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using NLog.Config;
using NLog.Targets;
using Galsanex;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Services;

namespace Galsanex
{
    public sealed class AnalyticsWrapper : IAnalytics
    {
        readonly ILocations              _locations;
        readonly ILogger                 _logger;

        readonly ILogExtractionService   _logExtractionService;
        int                              _enabled;

        public AnalyticsWrapper(ILogExtractionService logExtractionService, ILocations locations, ILogger logger)
        {
            _logExtractionService = logExtractionService;
            _locations            = locations;
            _logger               = logger;
        }

        public void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            _logger.Info($"<event> {name}");
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent(name, properties);
        }

        public void Enable()
        {
            // Interlocked.Exchange makes only the first call go on; concurrent or repeated calls
            // return without starting App Center again.
            if (Interlocked.Exchange(ref _enabled, 1) != 0)
            {
                return;
            }

            AppCenter.Start("android=<APPCENTER_ANDROID_SECRET>;ios=<APPCENTER_IOS_SECRET>", typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));

            Crashes.GetErrorAttachments = GetLogFileAttachment;
        }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments) =>
            Microsoft.AppCenter.Crashes.Crashes.TrackError(exception, properties, attachments);

        IEnumerable<ErrorAttachmentLog> GetLogFileAttachment(ErrorReport report) => GetLogFileAttachment();

        /// <summary>
        /// Static, so the 100 ms throttle applies across all instances; it is not running until the
        /// first read, so the first call always reads the log.
        /// </summary>
        static Stopwatch _lastLogExtractionTime = new Stopwatch();

        ErrorAttachmentLog[] GetLogFileAttachment(int lines = 2000)
        {
            try
            {
                // Two crash reports within 100 ms get a short notice instead of a second log read.
                if (_lastLogExtractionTime.IsRunning && _lastLogExtractionTime.ElapsedMilliseconds < 100)
                {
                    return new[]
                           {
                               ErrorAttachmentLog.AttachmentWithText($"Throttling error log access. Last access was {_lastLogExtractionTime.ElapsedMilliseconds} ms ago", "error.txt")
                           };
                }

                try
                {
                    var logText = string.Join(System.Environment.NewLine,
                                              _logExtractionService.TailLog(lines)
                                                                   .Select(l => l.Trim()));

                    return new[]
                           {
                               ErrorAttachmentLog.AttachmentWithText(logText, Path.GetFileName(_locations.ErrorLogFilepath))
                           };
                }
                finally
                {
                    // Restarted in finally, so a failed read also resets the throttle window.
                    _lastLogExtractionTime.Restart();
                }
            }
            catch (Exception error)
            {
                // Any error, including from the throttle check, becomes an attachment with the
                // exception message.
                return new[]
                       {
                           ErrorAttachmentLog.AttachmentWithText(error.Message, "error.txt")
                       };
            }
        }
    }
}
