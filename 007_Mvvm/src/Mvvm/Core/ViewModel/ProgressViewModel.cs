/*
 * Serves as the dialog view-model for a single ProgressMessage, which OnAppeared supplies. Status,
 * progress, the indeterminate flag and cancellation are read through Message rather than stored
 * here. Events from the message therefore re-raise PropertyChanged for the properties that derive
 * from it. The message whose handlers are attached is kept in _subscribedMessage, so they can be
 * detached when another message appears or on Dispose. The dialog's cancel command runs the
 * message's own cancel command and then hides the message.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using DorneBex.Mvvm.ViewModel;

namespace Mvvm.Core.ViewModel
{
    /// <summary>
    /// The viewmodel for the progress dialog
    /// </summary>
    public class ProgressViewModel : ScreenViewModel<ProgressMessage>, IProgressViewModel
    {
        private readonly ILog _logger;
        /// <summary>
        /// Created lazily by CancelCommand. It may still be null when the invalidation calls run,
        /// and those calls allow for that.
        /// </summary>
        private AsyncCommand _cancelCommand;
        /// <summary>
        /// Tracked separately from Message, so unsubscribing always targets the message that was
        /// actually subscribed.
        /// </summary>
        private ProgressMessage _subscribedMessage;

        public ProgressViewModel(ILog logger) { _logger = logger; }

        /// <inheritdoc />
        public string Status => Message?.Status;

        /// <inheritdoc />
        public int Progress => Message?.Progress.ProgressPercentage ?? -1;

        /// <inheritdoc />
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new AsyncCommand(Cancel, _ => CanCancel(), null, false));

        /// <inheritdoc />
        public bool HasCancelCommand => Message?.AllowsCancellation ?? false;

        /// <inheritdoc />
        public bool HasStatus => Status != null;

        /// <inheritdoc />
        public bool Indeterminant => Message?.Indeterminant ?? true;

        /// <inheritdoc />
        public override bool CanNavigateBack() { return true; }

        /// <inheritdoc />
        public override async Task OnNavigateBack(BackNavigationArgs args)
        {
            await base.OnNavigateBack(args).ConfigureAwait(false);

            if (Message == null) { return; }

            // Handled is set whenever the message cannot be cancelled at this moment, either
            // because it disallows cancellation or because its command refuses to execute.
            if (!Message.AllowsCancellation || !Message.CancelCommand.CanExecute(null)) { args.Handled = true; }
            // Runs the dialog's own command only when CanCancel allows it, which cancels and
            // hides.
            if (CanCancel()) { await CancelCommand.ExecuteAsync().ConfigureAwait(false); }
        }

        /// <summary>
        /// Detaches from the previous message before the base class replaces Message, so that
        /// message's events no longer reach this view-model.
        /// </summary>
        public override async Task OnAppeared(ProgressMessage message)
        {
            // The previous message's handlers are removed before the new message is stored.
            UnsubscribeMessage();
            await base.OnAppeared(message);

            // These subscriptions are undone when another message appears or in Dispose.
            _subscribedMessage = message;
            message.StatusChanged += WhenStatusChanged;
            message.ProgressChanged += WhenProgressChanged;
            // A message may have no cancel command, so this hookup is skipped in that case.
            if (message.CancelCommand != null) { message.CancelCommand.CanExecuteChanged += WhenCancellationExecutionChanges; }

            // Every property below is computed from Message, so each one is re-raised for the new
            // message.
            RaisePropertyChanged(nameof(Status));
            RaisePropertyChanged(nameof(Progress));
            RaisePropertyChanged(nameof(CancelCommand));
            RaisePropertyChanged(nameof(HasStatus));
            RaisePropertyChanged(nameof(HasCancelCommand));
            RaisePropertyChanged(nameof(Indeterminant));

            // Re-evaluates CanCancel against the new message.
            _cancelCommand?.InvalidateCanExecute();
        }

        /// <summary>
        /// Passes the message command's can-execute changes through to the dialog command, so its
        /// enabled state follows the message.
        /// </summary>
        private void WhenCancellationExecutionChanges(object sender, EventArgs e) { _cancelCommand?.InvalidateCanExecute(); }

        private void UnsubscribeMessage()
        {
            var message = _subscribedMessage;
            // Returns early when nothing is subscribed, so calling this from both OnAppeared and
            // Dispose is harmless.
            if (message == null) { return; }
            _subscribedMessage = null;

            message.StatusChanged -= WhenStatusChanged;
            message.ProgressChanged -= WhenProgressChanged;
            if (message.CancelCommand != null) { message.CancelCommand.CanExecuteChanged -= WhenCancellationExecutionChanges; }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Unsubscribing happens only on explicit disposal, not on the finalizer path.
            if (!disposing) { return; }

            UnsubscribeMessage();
        }


        private void WhenProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(Progress));
            RaisePropertyChanged(nameof(HasStatus));
            RaisePropertyChanged(nameof(Indeterminant));
        }

        private void WhenStatusChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(Status));
            RaisePropertyChanged(nameof(HasStatus));
        }

        private bool CanCancel()
        {
            var message = Message;
            // Gives true only when a message exists, allows cancellation and has a cancel command
            // that can execute now. A null command gives false.
            return message != null && message.AllowsCancellation && Message.CancelCommand?.CanExecute(null) == true;
        }

        private async Task Cancel()
        {
            var message = Message;
            if (message == null) { return; }

            _logger.InfoFormatted("Cancelling progress {0}", message.Status);
            await message.CancelCommand.ExecuteAsync().ConfigureAwait(false);
            // Runs after the message's cancel command finishes, so the message is hidden only
            // after cancellation has been carried out.
            await message.Hide(true).ConfigureAwait(false);
        }
    }
}
