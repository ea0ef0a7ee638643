/*
 * Show always throws NotSupportedException, ignoring both the notification and the logger, so this
 * class displays nothing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Mvvm.Core.Notification;

namespace Galsanex.Services
{
    public class UserNotificationService : IUserNotificationService
    {
        public Task Show(UserNotification userNotification, ILogger logger)
        {
            throw new NotSupportedException();
        }
    }
}
