using System.Windows;
using Windows.Win32;
using Windows.Win32.System.Power;

namespace Galsanex.Wpf;

/// <summary>
/// In earlier versions of Galsanex we used http://www.codeproject.com/Papers/531548/Preventing-System-from-Shutting-Down-or-Going-to
/// This used SetThreadExecutionState with ES_CONTINUOUS with DispatcherTimer
/// In newer WPF the DispatcherTimer wasn't cleaned up and would continue forever even after the app closed
/// and prevent Windows updates from installing presenting a black screen after the app closes instead
/// So, we changed the approach to just do SetThreadExecutionState(ExecutionState.SystemRequired | ExecutionState.DisplayRequired)
/// </summary>
internal sealed class SleepPreventer : IDisposable
{
    /// <summary>
    /// The timer is the only thing holding the sleep request alive; disposing it stops the refresh.
    /// </summary>
    private readonly Timer _timer;

    public SleepPreventer()
    {
        // There have been instances in newer Window 10 devices where +/- 20 seconds is how long it takes the device to realize it does need to sleep and then it does, so we need to update this regularly
        _timer = new Timer(OnTimerTick, null, TimeSpan.Zero, TickInterval);
    }

    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(10);

    public void Dispose()
    {
        _timer.Dispose();
    }

    /// <summary>
    /// SetThreadExecutionState is invoked on the UI thread because the execution state is tracked
    /// per thread; timer callbacks run on pool threads.
    /// </summary>
    private static void OnTimerTick(object? state)
    {
        var dispatcher = Application.Current?.Dispatcher;

        // During shutdown there may be no application or dispatcher, so the tick does nothing.
        if (dispatcher == null)
        {
            return;
        }

        dispatcher.Invoke(() =>
        {
            return PInvoke.SetThreadExecutionState(EXECUTION_STATE.ES_DISPLAY_REQUIRED | EXECUTION_STATE.ES_SYSTEM_REQUIRED);
        });
    }
}
