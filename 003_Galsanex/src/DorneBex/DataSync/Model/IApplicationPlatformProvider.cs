using Mvvm.Core;

namespace DorneBex.DataSync.Model
{
    /// <summary>
    /// An application that tells which platform it runs on; screens pick page or sheet layouts by it.
    /// </summary>
    public interface IApplicationPlatformProvider
    {
        ApplicationPlatform Platform { get; }
    }
}
