/*
 * Sends analytics events and crash reports to App Center, reachable both statically and through
 * IAnalytics, whose TrackEvent forwards to the static one. Enable must run before any events or
 * errors are tracked. It starts App Center at most once and has every crash report carry the tail
 * of the error log through Log4NetLogger.GetLogFileAttachment. TrackEvent writes the event name to
 * the app log and swallows any failure, logging it instead. The two Sentry helpers forward to
 * Galsanex.AnalyticsWrapper.
 */
using System;
using System.Collections.Generic;
using Galsanex.Ioc;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System.Threading;

namespace Galsanex.Wpf
{
    public class AnalyticsWrapper : IAnalytics
    {
        /// <summary>
        /// Stays 0 until the first Enable call sets it to 1 and is never reset, so App Center is
        /// started at most once per process.
        /// </summary>
        static int _enabled;

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            try
            {
                Analytics.TrackEvent(name, properties);
                // If App.Logger is null this throws into the catch below, which checks for null
                // before logging.
                App.Logger.Info(name);
            }
            catch (Exception ex)
            {
                if (App.Logger != null)
                    App.Logger.Error("Failed to track event " + name, ex);
            }
        }

        public static void Enable()
        {
            // Exchange returns the old value, so only the first caller sees 0; repeated or
            // concurrent calls return without starting App Center again.
            if (Interlocked.Exchange(ref _enabled, 1) != 0)
                return;

            AppCenter.Start(
                "<APP_CENTER_APP_SECRET>",
                 typeof(Analytics),
                 typeof(Crashes));

            // The crash report passed in is ignored, and each report gets the same log-tail
            // attachment.
            Crashes.GetErrorAttachments = (r) => Log4NetLogger.GetLogFileAttachment();
        }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments) => Crashes.TrackError(exception, properties, attachments);

        /// <summary>
        /// The Sentry environment of a backend address; the shared analytics decide it.
        /// </summary>
        public static string GetEnvironmentFromBackendUrl(string backendUrl) => Galsanex.AnalyticsWrapper.GetEnvironmentFromBackendUrl(backendUrl);

        /// <summary>
        /// Attaches the tail of the log to a Sentry report, as the shared analytics do.
        /// </summary>
        public static void AddLogsToHint(Sentry.SentryHint hint) => Galsanex.AnalyticsWrapper.AddLogsToHint(hint);

        void IAnalytics.TrackEvent(string name, IDictionary<string, string> properties) => TrackEvent(name, properties);
    }
}
