using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using System;

namespace Galsanex.Services;

/// <summary>
/// These types get confusing fast because we have both old and new representations of platform types.
/// </summary>
public static class PlatformTypeExtensions
{
    public static PlatformType ToPlatformType(this ApplicationPlatform platform)
    {
        // Every ApplicationPlatform value needs a case here. Any other value throws, which fails
        // every uncached cloud version check.
        return platform switch
        {
            ApplicationPlatform.Android => PlatformType.Android,
            ApplicationPlatform.iOS => PlatformType.iOS,
            ApplicationPlatform.Windows => PlatformType.Windows,
            ApplicationPlatform.MacOS => PlatformType.MacOS,
            _ => throw new ArgumentOutOfRangeException(nameof(platform), platform, null)
        };
    }
}
