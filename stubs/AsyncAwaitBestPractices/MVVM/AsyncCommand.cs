// Stand-in for AsyncAwaitBestPractices.MVVM (AsyncCommand): ICommand.Execute starts the task
// without awaiting it; its exception goes to onException (SafeFireAndForget).
using System.Windows.Input;

namespace AsyncAwaitBestPractices.MVVM;

public abstract class BaseAsyncCommand : ICommand
{
    readonly Func<object?, bool> _canExecute;
    readonly WeakEventManager _weakEventManager = new();

    protected BaseAsyncCommand(Func<object?, bool>? canExecute, Action<Exception>? onException, bool continueOnCapturedContext)
    {
        _canExecute = canExecute ?? (_ => true);
        OnException = onException;
        ContinueOnCapturedContext = continueOnCapturedContext;
    }

    protected Action<Exception>? OnException { get; }
    protected bool ContinueOnCapturedContext { get; }

    public event EventHandler CanExecuteChanged
    {
        add => _weakEventManager.AddEventHandler(value);
        remove => _weakEventManager.RemoveEventHandler(value);
    }

    public bool CanExecute(object? parameter) => _canExecute(parameter);

    public void RaiseCanExecuteChanged() => _weakEventManager.RaiseEvent(this, EventArgs.Empty, nameof(CanExecuteChanged));

    public abstract void Execute(object? parameter);
}

public class AsyncCommand : BaseAsyncCommand, IAsyncCommand
{
    readonly Func<Task> _execute;

    public AsyncCommand(Func<Task> execute, Func<object?, bool>? canExecute = null, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
        : base(canExecute, onException, continueOnCapturedContext) =>
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));

    public Task ExecuteAsync() => _execute();

    public override void Execute(object? parameter) => ExecuteAsync().SafeFireAndForget(OnException, ContinueOnCapturedContext);
}

public class AsyncCommand<T> : BaseAsyncCommand, IAsyncCommand<T>
{
    readonly Func<T, Task> _execute;

    public AsyncCommand(Func<T, Task> execute, Func<object?, bool>? canExecute = null, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
        : base(canExecute, onException, continueOnCapturedContext) =>
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));

    public Task ExecuteAsync(T parameter) => _execute(parameter);

    /// <summary>
    /// A null parameter runs the command with default(T) even when T is a value type, and a
    /// parameter of another type throws InvalidCastException, whereas the library throws its own
    /// InvalidCommandParameterException in both of those cases.
    /// </summary>
    public override void Execute(object? parameter)
    {
        // null passes as default(T); a parameter of another type is a caller's error.
        if (parameter is not T && parameter is not null)
            throw new InvalidCastException($"{nameof(AsyncCommand)}<{typeof(T).Name}> got a parameter of type {parameter.GetType().Name}");
        ExecuteAsync(parameter is T t ? t : default!).SafeFireAndForget(OnException, ContinueOnCapturedContext);
    }
}
