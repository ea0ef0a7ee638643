// Stand-in for AsyncAwaitBestPractices.MVVM (IAsyncCommand): an ICommand that runs a Task.
using System.Windows.Input;

namespace AsyncAwaitBestPractices.MVVM;

public interface IAsyncCommand : ICommand
{
    Task ExecuteAsync();
    void RaiseCanExecuteChanged();
}

public interface IAsyncCommand<in T> : ICommand
{
    Task ExecuteAsync(T parameter);
    void RaiseCanExecuteChanged();
}
