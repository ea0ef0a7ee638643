using System;
using System.Threading;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// The event arguments to a phase change event during migration.
    /// </summary>
    public sealed class MigrationPhaseEventArguments : EventArgs
    {
        /// <summary>
        /// The token to monitor for cancellation requests.
        /// </summary>
        public CancellationToken CancelToken { get; }

        /// <summary>
        /// The phase of migration.
        /// </summary>
        public MigrationPhase Phase { get; private set; }

        /// <summary>
        /// The progress of the phase (percentage).
        /// </summary>
        public int CurrentPhaseProgress { get; private set; }

        /// <summary>
        /// Triggered when the phase completion percentage changes.
        /// </summary>
        public event EventHandler<PhaseProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        /// Invoked with this same instance on every phase change, so handlers read Phase from it.
        /// </summary>
        private readonly Action<MigrationPhaseEventArguments> _notifyPhaseChange;

        /// <summary>
        /// Creates a new instance of the <see cref="MigrationPhaseEventArguments"/> class.
        /// </summary>
        /// <param name="notifyPhaseChange">The callback to use when issueing a phase change request.</param>
        /// <param name="cancelToken">The token to monitor for cancellation requests.</param>
        public MigrationPhaseEventArguments(Action<MigrationPhaseEventArguments> notifyPhaseChange, CancellationToken cancelToken)
        {
            CancelToken = cancelToken;
            _notifyPhaseChange = notifyPhaseChange;
        }

        /// <summary>
        /// Used to raise the "PhaseChanged" event.
        /// </summary>
        /// <param name="phase">The new phase</param>
        internal void RaisePhaseChanged(MigrationPhase phase)
        {
            // Phase is set before notifying so the handler sees the new phase. Cancellation is
            // checked after the handler runs, so a handler that cancels stops the migration at
            // this phase.
            Phase = phase;
            _notifyPhaseChange(this);
            CancelToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Used to raise the "ProgressChanged" event.
        /// </summary>
        /// <param name="e">The event to raise.</param>
        internal void RaiseProgressChanged(PhaseProgressChangedEventArgs e)
        {
            // Cancellation is checked before the change filter, so a repeated percentage still
            // throws once cancelled. Only a percentage that differs from the last one reported
            // raises ProgressChanged.
            CancelToken.ThrowIfCancellationRequested();
            if (e.ProgressPercent != CurrentPhaseProgress)
            {
                CurrentPhaseProgress = e.ProgressPercent;
                ProgressChanged?.Invoke(this, e);
            }
        }
    }
}
