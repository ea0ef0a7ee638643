/*
 * Shows user notifications by running each notification's Show method on a thread-pool thread and
 * returning that task.
 */
using Mvvm.Core.Notification;

using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Windows;

using Galsanex.Services;

namespace Galsanex.Wpf.Services;

public sealed class WpfUserNotificationService : IUserNotificationService
{
    public Task Show(UserNotification userNotification, ILogger logger) => Task.Run(userNotification.Show);
}
