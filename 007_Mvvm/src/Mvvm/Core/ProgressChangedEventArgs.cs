/*
 * Event arguments holding one Progress value, fixed when they are created.
 */
using System;

namespace Mvvm.Core
{
    public class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(Progress progress)
            => Progress = progress;

        public Progress Progress { get; }
    }
}
