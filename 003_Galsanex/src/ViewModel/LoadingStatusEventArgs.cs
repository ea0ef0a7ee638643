/*
 * Event data carrying a status text and a flag for whether progress display should be hidden.
 */
using System;

namespace Galsanex.ViewModel
{
    public class LoadingStatusEventArgs : EventArgs
    {
        public LoadingStatusEventArgs(string status, bool hideProgress = false)
        {
            Status = status;
            HideProgress = hideProgress;
        }

        public string Status { get; }

        public bool HideProgress { get; }
    }
}
