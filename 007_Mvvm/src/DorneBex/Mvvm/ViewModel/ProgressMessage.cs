using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using Mvvm.Core;
using ProgressViewModel = Mvvm.Core.ViewModel.ProgressViewModel;
using ProgressValue = Mvvm.Core.Progress;

namespace DorneBex.Mvvm.ViewModel
{
    /// <summary>
    /// Screen request for the progress dialog. It carries a status text and a progress value and
    /// raises StatusChanged / ProgressChanged when they change. With a cancellation token source
    /// it can be cancelled: its CancelCommand cancels the source. Disposing it hides it.
    /// </summary>
    public class ProgressMessage : ScreenChangeMessage<ProgressViewModel>, IProgressNotifier, IAsyncDisposable
    {
        private readonly bool _showAlert;
        private ProgressValue _progress;
        private string _status;

        /// <param name="status">Text shown with the progress</param>
        /// <param name="progress">Starting progress; null means indeterminate</param>
        /// <param name="showAlert">Show the blocking progress dialog rather than only the aggregated progress</param>
        /// <param name="cancellationTokenSource">When given, the progress can be cancelled and cancelling cancels it</param>
        public ProgressMessage(string status = null, ProgressValue progress = null, bool showAlert = false, CancellationTokenSource cancellationTokenSource = null)
            : base(ViewContext.None)
        {
            _status = status;
            _progress = progress ?? ProgressValue.Indeterminate;
            _showAlert = showAlert;
            CancellationTokenSource = cancellationTokenSource;
            if (cancellationTokenSource != null)
                CancelCommand = new AsyncCommand(() =>
                {
                    CancellationTokenSource.Cancel();
                    return Task.CompletedTask;
                });
        }

        /// <summary>
        /// Indeterminate progress that can be cancelled when <paramref name="cancelable"/> is true.
        /// </summary>
        public ProgressMessage(string status, bool cancelable)
            : this(status, null, false, cancelable ? new CancellationTokenSource() : null)
        {
        }

        protected ProgressMessage(Uri uri) : base(uri)
        {
            _progress = ProgressValue.Indeterminate;
        }

        public static ProgressMessage Create(Uri uri) => new ProgressMessage(uri);

        /// <summary>
        /// Creates a progress, shows it and returns it once the show request is sent. With
        /// <paramref name="isCancellable"/> and no token source of its own it gets one, so its
        /// cancel button works.
        /// </summary>
        public static async Task<ProgressMessage> ShowAsync(string title = null, ProgressValue progress = null, bool useProgressDialog = false, CancellationTokenSource cancellationTokenSource = null, bool isCancellable = false)
        {
            var message = new ProgressMessage(title, progress, useProgressDialog, cancellationTokenSource ?? (isCancellable ? new CancellationTokenSource() : null));
            await message.Show().ConfigureAwait(false);
            return message;
        }

        public event EventHandler StatusChanged;

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public string Status { get => _status; set => UpdateStatus(value); }

        /// <summary>
        /// The status text, shown as the title of the progress.
        /// </summary>
        public string Title
        {
            get => _status;
            set => UpdateStatus(value);
        }

        /// <summary>
        /// Percentage 0–100 (-1 while indeterminate) in ProgressPercentage. Set with a
        /// <see cref="ProgressValue"/> or a ratio (float: 0 to 1, NaN for indeterminate).
        /// </summary>
        public ProgressValue Progress
        {
            get => _progress;
            set => UpdateProgress(value);
        }

        public bool Indeterminant => _progress.IsIndeterminate;

        /// <summary>
        /// Command run when the user cancels the progress; null when it cannot be cancelled.
        /// </summary>
        public ICommand CancelCommand { get; set; }

        public bool AllowsCancellation => CancelCommand != null;

        public bool IsCancellable => AllowsCancellation;

        /// <summary>
        /// A blocking progress is shown as a dialog; a non-blocking one only feeds the aggregated
        /// progress.
        /// </summary>
        public bool IsBlocking => _showAlert && Type != ScreenRequestType.NonBlocking;

        public CancellationTokenSource CancellationTokenSource { get; set; }

        public CancellationToken CancellationToken => CancellationTokenSource?.Token ?? CancellationToken.None;

        public void UpdateProgress(ProgressValue progress)
        {
            _progress = progress ?? ProgressValue.Indeterminate;
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(_progress));
        }

        /// <summary>
        /// A progress that shows a bar from 0 and the given title.
        /// </summary>
        public static ProgressMessage DeterminateProgress(string title) => new ProgressMessage(title, ProgressValue.None);

        public void ChangeProgress(ProgressValue progress) => UpdateProgress(progress);

        public void ChangeTitle(string title) => UpdateStatus(title);

        /// <summary>
        /// Starts a new context of this progress: the title, progress and cancel command may be changed
        /// freely and are put back as they were when the returned context is disposed.
        /// </summary>
        public IAsyncDisposable ChangeContextAsync() => new ProgressContext(this);

        private sealed class ProgressContext : IAsyncDisposable
        {
            private readonly ProgressMessage _message;
            private readonly string _status;
            private readonly ProgressValue _progress;
            private readonly ICommand _cancelCommand;

            public ProgressContext(ProgressMessage message)
            {
                _message = message;
                _status = message._status;
                _progress = message._progress;
                _cancelCommand = message.CancelCommand;
            }

            public ValueTask DisposeAsync()
            {
                _message.CancelCommand = _cancelCommand;
                _message.UpdateStatus(_status);
                _message.UpdateProgress(_progress);
                return default;
            }
        }

        public void UpdateStatus(string status)
        {
            if (_status == status) return;
            _status = status;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Hides the progress; with <paramref name="cancel"/> its token source is cancelled first.
        /// </summary>
        public Task Hide(bool cancel)
        {
            if (cancel && CancellationTokenSource is { IsCancellationRequested: false })
                CancellationTokenSource.Cancel();
            return Hide();
        }

        /// <summary>
        /// Hides the progress.
        /// </summary>
        public Task DismissAsync() => Hide();

        public async ValueTask DisposeAsync()
        {
            if (!HasBeenHidden)
                await Hide().ConfigureAwait(false);
        }
    }
}
