/*
 * Holds a progress value and a status text that callers push in through UpdateProgress and
 * UpdateStatus, and exposes them as properties that raise change notifications. It has no cancel
 * command and starts out indeterminate.
 */
using System;
using System.Windows.Input;

namespace Mvvm.Core.ViewModel
{
    public class ProgressNotifierViewModel : ViewModel, IProgressViewModel, IProgressNotifier
    {
        private string _status;
        private int _progress;
        private bool _hasStatus;
        private bool _indeterminant;

        public ProgressNotifierViewModel() { Indeterminant = true; }

        public ICommand CancelCommand => null;

        public bool HasCancelCommand => false;

        /// <summary>
        /// Updates the progress of the notifier
        /// </summary>
        /// <param name="progress">The progress change</param>
        public void UpdateProgress(Progress progress)
        {
            // A null progress is handled the same as an indeterminate one. Progress becomes -1 as
            // a marker, so a stale percentage is not left behind.
            if (progress == null || progress.IsIndeterminate)
            {
                Progress = -1;
                Indeterminant = true;
                return;
            }

            Progress = progress.ProgressPercentage;
            // The branch above has already ruled out an indeterminate progress, so this always
            // clears the flag.
            Indeterminant = progress.IsIndeterminate;
        }

        /// <summary>
        /// Updates the status of the notifier
        /// </summary>
        /// <param name="status">The status to use</param>
        public void UpdateStatus(string status)
        {
            Status = status;
            // A null or empty status both count as having no status.
            HasStatus = !String.IsNullOrEmpty(status);
        }

        public string Status
        {
            get => _status;
            private set => Set(ref _status, value);

        }

        public int Progress
        {
            get => _progress;
            private set => Set(ref _progress, value);
        }

        public bool HasStatus
        {
            get => _hasStatus;
            private set => Set(ref _hasStatus, value);
        }

        public bool Indeterminant
        {
            get => _indeterminant;
            private set => Set(ref _indeterminant, value);
        }
    }
}
