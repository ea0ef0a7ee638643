/*
 * Shows a UserNotification, with the caller's ILogger passed in alongside it.
 */
using System.Threading.Tasks;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;

namespace Galsanex.Services;

public interface IUserNotificationService
{
    Task Show(UserNotification userNotification, ILogger logger);
}
