using System.IO;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Services;

namespace Galsanex.Wpf.Services;

/// <summary>Computes available disk space via DriveInfo.AvailableFreeSpace, which takes per-user quota limits into account.</summary>
internal class WpfDiskSpaceService : DiskSpaceServiceBase
{
    public WpfDiskSpaceService(ILocations locations, ILogger logger)
        : base(locations, logger)
    {
    }

    /// <summary>
    /// The space is measured on the root of the path's drive, for example "C:\" for "C:\data\x". A
    /// UNC root gives the share, and a relative path with no root makes DriveInfo throw.
    /// </summary>
    protected override long GetAvailableBytes(string path)
    {
        var driveRoot = Path.GetPathRoot(path);
        var info = new DriveInfo(driveRoot);
        return info.AvailableFreeSpace;
    }
}
