using System;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// The event arguments to a progress changed event.
    /// </summary>
    public class PhaseProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a new instance of the <see cref="PhaseProgressChangedEventArgs"/>
        /// </summary>
        /// <param name="progressPercent">The current progress percentage.</param>
        public PhaseProgressChangedEventArgs(int progressPercent) => ProgressPercent = progressPercent;

        /// <summary>
        /// The progress as a percentage (0-100)
        /// </summary>
        public int ProgressPercent { get; }
    }
}
