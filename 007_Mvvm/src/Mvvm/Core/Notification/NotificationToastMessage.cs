using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Mvvm.Core.Notification
{
    /// <summary>
    /// A toast for a logged message: its severity follows the log <see cref="Level"/> when shown
    /// (Error and Critical show as error, Warning as warning, other levels as normal).
    /// </summary>
    public class NotificationToastMessage
    {
        public NotificationToastMessage(string message) => Message = message;

        public string Message { get; }

        public LogLevel Level { get; set; } = LogLevel.Information;

        public Task<ToastNotification> Show() => ToastNotification.Show(Message, severity: Level switch
        {
            LogLevel.Error or LogLevel.Critical => NotificationSeverity.Error,
            LogLevel.Warning => NotificationSeverity.Warning,
            _ => NotificationSeverity.Normal
        });
    }
}
