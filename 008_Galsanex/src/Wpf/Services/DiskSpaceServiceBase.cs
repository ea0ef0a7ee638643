using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Mvvm.Core.Notification;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.Wpf.Services;

/// <summary>
/// Rates the free space on the drive that holds the app's data; the platform says how much is free.
/// </summary>
internal abstract class DiskSpaceServiceBase : IDiskSpaceService
{
    private const long CriticalBytes = 200L * 1024 * 1024;
    private const long LowBytes = 1024L * 1024 * 1024;

    private readonly ILocations _locations;
    private readonly ILogger _logger;

    protected DiskSpaceServiceBase(ILocations locations, ILogger logger)
    {
        _locations = locations;
        _logger = logger;
    }

    protected abstract long GetAvailableBytes(string path);

    public DiskSpaceHealth GetDiskSpaceHealth()
    {
        long available;
        try
        {
            available = GetAvailableBytes(_locations.LocalUserAppDataRoot);
        }
        catch (Exception e)
        {
            // Unknown free space is not reported as a shortage.
            _logger.LogWarning(e, "Could not read the free disk space");
            return DiskSpaceHealth.Sufficient;
        }

        return available < CriticalBytes ? DiskSpaceHealth.Critical
            : available < LowBytes ? DiskSpaceHealth.Low
            : DiskSpaceHealth.Sufficient;
    }

    /// <summary>
    /// Low space gets a toast; critical space a warning the user must dismiss, and only then is true returned.
    /// </summary>
    public async Task<bool> ShowWarningIfNeeded()
    {
        switch (GetDiskSpaceHealth())
        {
            case DiskSpaceHealth.Critical:
                await BlockingUserNotification.ShowWarning(StringResources.DiskSpace_CriticalMessage, StringResources.DiskSpace_CriticalTitle);
                return true;
            case DiskSpaceHealth.Low:
                await ToastNotification.ShowWarning(StringResources.DiskSpace_LowWarning);
                return false;
            default:
                return false;
        }
    }
}
