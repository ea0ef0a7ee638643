using System;

namespace LorroMex.Logging
{
    /// <summary>
    /// The logging surface the library and the applications write to; the applications wrap
    /// their logging framework in it (NLog on mobile, log4net on the desktop).
    /// </summary>
    public interface ILogger : Mvvm.Core.ILog
    {
    }
}
