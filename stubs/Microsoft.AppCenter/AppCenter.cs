// Stand-in for Microsoft.AppCenter (analytics and crash reporting service): a plain stand-in that sends
// nothing; started services write what they are given to System.Diagnostics.Trace.
using System.Diagnostics;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly HashSet<Type> _started = new();

        public static bool Configured { get; private set; }

        /// <summary>Starts the given services; the secret is not used as nothing is sent.</summary>
        public static void Start(string appSecret, params Type[] services)
        {
            lock (_started)
            {
                Configured = true;
                foreach (var service in services)
                {
                    _started.Add(service);
                }
            }
        }

        internal static bool IsStarted(Type service)
        {
            lock (_started)
            {
                return _started.Contains(service);
            }
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        /// <summary>
        /// Unlike the real Analytics, which sends the event to the App Center service, this stub
        /// only writes the name and properties to Trace, and only after Start has named Analytics.
        /// </summary>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (!AppCenter.IsStarted(typeof(Analytics)))
            {
                return;
            }

            var text = properties == null || properties.Count == 0
                ? name
                : $"{name} {{{string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"))}}}";
            Trace.WriteLine(text, "AppCenter.Analytics");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorReport
    {
        public ErrorReport(Exception exception)
        {
            Id = Guid.NewGuid().ToString();
            AppErrorTime = DateTimeOffset.Now;
            StackTrace = exception?.ToString();
        }

        public string Id { get; }

        public DateTimeOffset AppErrorTime { get; }

        public string StackTrace { get; }
    }

    public class ErrorAttachmentLog
    {
        public string FileName { get; private set; }

        public string ContentType { get; private set; }

        public byte[] Data { get; private set; }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName) =>
            new()
            {
                FileName = fileName,
                ContentType = "text/plain",
                Data = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty)
            };
    }

    public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

    public static class Crashes
    {
        /// <summary>Gives the attachments of a crash report; called when a crash is reported.</summary>
        public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

        /// <summary>
        /// Unlike the real Crashes, which sends the error to the service, this stub only writes the
        /// exception and the attachment file names to Trace; the properties and the attachment data
        /// are dropped.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            if (!AppCenter.IsStarted(typeof(Crashes)))
            {
                return;
            }

            var names = (attachments ?? Array.Empty<ErrorAttachmentLog>()).Select(a => a.FileName);
            Trace.WriteLine($"{exception} [{string.Join(", ", names)}]", "AppCenter.Crashes");
        }
    }
}
