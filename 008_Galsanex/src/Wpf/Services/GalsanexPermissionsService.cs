/*
 * Asks the user, through a blocking notification offering Allow and Deny, whether Bluetooth may be
 * enabled, and returns true only when Allow was chosen.
 */
namespace Galsanex.Wpf.Services;
using System.Threading.Tasks;


using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;

using System;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.Properties;

internal class GalsanexPermissionsService : PermissionsService
{
    public GalsanexPermissionsService(ILogger<GalsanexPermissionsService> logger) : base(logger)
    {
    }

    protected override async Task<bool> RequestPermissionToEnableBluetooth()
    {
        var allowed = false;
        // Only the Allow action sets the flag; Deny is a no-op, so any other outcome leaves it
        // false.
        var wm = await BlockingUserNotification.ShowNormal(
            StringResources.BluetoothEnableRequestMessage,
            string.Empty,
            new NotificationAction[]
            {
                NotificationAction.ForAction(() => { allowed = true; }, StringResources.Allow, true),
                NotificationAction.NoOp(StringResources.Deny)
            });

        await wm;

        return allowed;
    }
}
