// Stand-in for Xamarin.CommunityToolkit: AsyncCommand, an ICommand that runs a Task.
using System.Windows.Input;

namespace Xamarin.CommunityToolkit.ObjectModel
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync();

        void RaiseCanExecuteChanged();
    }

    public class AsyncCommand : IAsyncCommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<object, bool> _canExecute;
        private readonly Action<Exception> _onException;
        private readonly bool _continueOnCapturedContext;
        private readonly bool _allowsMultipleExecutions;
        private int _executionCount;

        public AsyncCommand(
            Func<Task> execute,
            Func<object, bool> canExecute = null,
            Action<Exception> onException = null,
            bool continueOnCapturedContext = false,
            bool allowsMultipleExecutions = true)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
            _onException = onException;
            _continueOnCapturedContext = continueOnCapturedContext;
            _allowsMultipleExecutions = allowsMultipleExecutions;
        }

        public event EventHandler CanExecuteChanged;

        public bool IsExecuting => _executionCount > 0;

        public bool CanExecute(object parameter) =>
            (_allowsMultipleExecutions || !IsExecuting) && (_canExecute?.Invoke(parameter) ?? true);

        public async Task ExecuteAsync()
        {
            Interlocked.Increment(ref _executionCount);
            if (!_allowsMultipleExecutions)
            {
                RaiseCanExecuteChanged();
            }

            try
            {
                await _execute().ConfigureAwait(_continueOnCapturedContext);
            }
            finally
            {
                Interlocked.Decrement(ref _executionCount);
                if (!_allowsMultipleExecutions)
                {
                    RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// This stub raises the event at once on the calling thread and holds its handlers
        /// strongly. The toolkit's own command uses a weak event manager and sends the event to the
        /// main thread when it is called from another thread.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        async void ICommand.Execute(object parameter)
        {
            try
            {
                await ExecuteAsync().ConfigureAwait(_continueOnCapturedContext);
            }
            catch (Exception exception) when (_onException != null)
            {
                _onException(exception);
            }
        }
    }
}
