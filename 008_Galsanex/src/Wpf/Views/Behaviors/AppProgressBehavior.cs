/*
 * Drives a ProgressBar from progress reports sent by an AppProgressHelper that all instances share
 * through one static field. Attaching sets the bar's range to 0..1 and registers this behavior as
 * a notifier. Detaching collapses the bar and unregisters it. Reports may arrive on any thread and
 * are moved onto the bar's dispatcher before the bar is touched.
 */
using System.Windows;
using System.Windows.Controls;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Xaml.Behaviors;

namespace Galsanex.Wpf.Views.Behaviors;

public sealed class AppProgressBehavior
    : Behavior<ProgressBar>, AppProgressHelper.IAsyncProgressNotifier
{
    private static readonly AppProgressHelper ProgressHelper;

    static AppProgressBehavior()
    {
        ProgressHelper = new AppProgressHelper();
    }

    public async ValueTask UpdateProgress(Progress? progress)
    {
        if (this.Dispatcher.CheckAccess())
        {
            UpdateProgressBar(progress);
        }
        else
        {
            // Awaiting InvokeAsync means the returned task completes only after the bar has been
            // updated on the UI thread.
            await this.Dispatcher.InvokeAsync(() => UpdateProgressBar(progress));
        }
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        AssociatedObject.Minimum = 0.0;
        AssociatedObject.Maximum = 1.0;
        ProgressHelper.AddNotifier(this);
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Visibility = Visibility.Collapsed;
        ProgressHelper.RemoveNotifier(this);
        base.OnDetaching();
    }

    private void UpdateProgressBar(Progress? progress)
    {
        // Guards against a report arriving while no bar is attached.
        if (AssociatedObject == null)
        {
            return;
        }

        // A null report hides and resets the bar; a non-null one shows it.
        var isVisible = progress != null;

        if (AssociatedObject.IsVisible != isVisible)
        {
            AssociatedObject.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        if (isVisible && progress != null)
        {
            // Example: 42.5 percent becomes a Value of 0.425, and a negative percentage is clamped
            // to 0.
            AssociatedObject.IsIndeterminate = progress.IsIndeterminate;
            // Progress percentage changes between 0.00% and 100.00%, rescaling this will be 0.0 and 1.0, usefull for the bar.
            AssociatedObject.Value = Math.Max(0, progress.ProgressPercentage / 100.0);
        }
        else
        {
            AssociatedObject.IsIndeterminate = false;
            AssociatedObject.Value = 0;
        }
    }
}
