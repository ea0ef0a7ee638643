using System;
using System.Runtime.ExceptionServices;

namespace Mvvm.Core
{
    /// <summary>
    /// A screen request that failed to show, with the exception it failed with.
    /// </summary>
    public class ScreenRequestFailedEventArgs : EventArgs
    {
        public ScreenRequestFailedEventArgs(ScreenRequest request, ExceptionDispatchInfo exceptionDispatchInfo)
        {
            Request = request;
            ExceptionDispatchInfo = exceptionDispatchInfo;
        }

        public ScreenRequest Request { get; }

        public ExceptionDispatchInfo ExceptionDispatchInfo { get; }
    }
}
