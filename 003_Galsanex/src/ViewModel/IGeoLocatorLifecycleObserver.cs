using System;

namespace Galsanex.Configuration
{
    /// <summary>
    /// A location source whose underlying platform service can be ended from outside (for
    /// example Android destroying the locator service); it reports that end.
    /// </summary>
    public interface IGeoLocatorLifecycleObserver
    {
        event EventHandler LocatorServiceTerminated;
    }
}
