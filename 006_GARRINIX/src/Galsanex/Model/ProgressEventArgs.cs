using System;

namespace Galsanex.Model
{
    /// <summary>
    /// Progress of a long task: work done out of the total (-1 where not known), with an optional
    /// status text.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(long currentWork, long totalWork, string status = null)
        {
            CurrentWork = currentWork;
            TotalWork = totalWork;
            Status = status;
        }

        public long CurrentWork { get; }

        public long TotalWork { get; }

        public string Status { get; }
    }
}
