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

        /// <summary>CurrentWork as a percentage of TotalWork; 0 while the total is not known.</summary>
        public double ProgressPercent => TotalWork > 0 ? CurrentWork * 100d / TotalWork : 0;
    }
}
