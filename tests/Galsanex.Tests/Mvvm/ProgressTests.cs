/*
 * Tests how progress is combined and shown. The message aggregator averages the messages that are
 * currently shown, and the splitter weights sub-notifiers into one parent. Disposing a cancellable
 * progress message raises a hide request through the static screen hub. The progress view model
 * guards back navigation and lets go of its message when disposed. The tests that touch static hub
 * events share one xUnit collection, so handlers from different tests never run at the same time.
 */
using DorneBex.Mvvm.ViewModel;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Xunit;

namespace Galsanex.Tests.Mvvm;

/// <summary>
/// Tests in this collection subscribe to static ScreenChangerHub events, so xUnit runs them one
/// after another. A handler left by one test would otherwise count requests raised by another.
/// </summary>
[Collection("Mvvm hubs")]
public class ProgressTests
{
    /// <summary>
    /// Keeps only the last progress and status it received, so the asserts read the final combined
    /// value that the splitter pushed.
    /// </summary>
    private sealed class RecordingNotifier : IProgressNotifier
    {
        public Progress Progress { get; private set; }
        public string Status { get; private set; }
        public void UpdateProgress(Progress progress) => Progress = progress;
        public void UpdateStatus(string status) => Status = status;
    }

    [Fact]
    public async Task Aggregator_AveragesShownProgress_AndForgetsHiddenOnes()
    {
        var reported = new List<Progress>();
        var aggregator = new ProgressMessageAggregator(p =>
        {
            reported.Add(p);
            return Task.CompletedTask;
        });
        var first = new ProgressMessage("a", Progress.FromPercentage(40));
        var second = new ProgressMessage("b", Progress.FromPercentage(75));
        // Both messages are shown before being attached. The aggregator counts only shown
        // messages, as the test further down with an unshown message proves.
        await first.Show();
        await second.Show();

        await aggregator.AttachProgress(first);
        await aggregator.AttachProgress(second);
        // 40 and 75 average to 57.5, and the reported value is 57, so the combined percentage
        // drops the half instead of rounding up.
        Assert.Equal(57, reported[^1].ProgressPercentage);

        var indeterminate = new ProgressMessage("c");
        await indeterminate.Show();
        await aggregator.AttachProgress(indeterminate);
        // A single indeterminate message makes the whole aggregate indeterminate, even though the
        // other two still carry percentages.
        Assert.True(reported[^1].IsIndeterminate);

        // The cast reaches OnDisappeared, which is how a message stops counting as shown. A null
        // argument is enough for these messages.
        foreach (IViewNavigationControl message in new[] { indeterminate, first, second })
            await message.OnDisappeared(null);
        // Once every attached message has disappeared, the last report is null, meaning there is
        // no progress left to show.
        Assert.Null(reported[^1]);
    }

    [Fact]
    public void Splitter_WeighsEachPart_AndRefusesToSplitOnceProgressArrived()
    {
        var notifier = new RecordingNotifier();
        var splitter = new ProgressSplitter(notifier);
        // Weights 1 and 3 give the two parts a quarter and three quarters of the total.
        var light = splitter.Split(1);
        var heavy = splitter.Split(3);

        light.UpdateProgress(Progress.FromPercentage(50));
        heavy.UpdateProgress(Progress.Complete);

        // Half of weight 1 plus all of weight 3 is (0.5 + 3) / 4 = 87.5%, which reads back as 87.
        Assert.Equal(87, notifier.Progress.ProgressPercentage);
        // After any part has reported progress, a further Split throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => splitter.Split());
    }

    [Fact]
    public async Task CancellableProgress_CancelsItsToken_AndHidesWhenDisposed()
    {
        var hidden = 0;
        EventHandler<ScreenRequestEventArgs> hide = (_, _) => hidden++;
        // The handler goes on a static event, so the finally block must remove it or later tests
        // would keep incrementing this counter.
        ScreenChangerHub.HideScreenRequested += hide;
        try
        {
            var source = new CancellationTokenSource();
            // Passing a token source makes the message cancellable. The await using block disposes
            // the message at its end, and that disposal is what raises the hide request counted
            // below.
            await using (var progress = await ProgressMessage.ShowAsync("Working", cancellationTokenSource: source))
            {
                Assert.True(progress.IsCancellable);
                // CancelCommand cancels the supplied source, so the message's own token reports
                // the request at once.
                progress.CancelCommand.Execute(null);
                Assert.True(progress.CancellationToken.IsCancellationRequested);
            }

            // Exactly one hide request came from disposing the shown message.
            Assert.Equal(1, hidden);
            // A message built without a token source is not cancellable.
            Assert.False(new ProgressMessage("plain").IsCancellable);
        }
        finally
        {
            ScreenChangerHub.HideScreenRequested -= hide;
        }
    }

    [Fact]
    public async Task Aggregator_ReportsNothingInProgress_WhenNoAttachedMessageIsShown()
    {
        var reported = new List<Progress>();
        var aggregator = new ProgressMessageAggregator(p =>
        {
            reported.Add(p);
            return Task.CompletedTask;
        });

        // The message is attached without ever being shown, so it contributes nothing and the
        // first report is already null.
        await aggregator.AttachProgress(new ProgressMessage("a", Progress.FromPercentage(40)));

        Assert.Null(reported[^1]);
    }

    [Fact]
    public async Task ProgressDialog_BackNavigation_DoesNotCancel_WhileItsCancelCommandCannotRun()
    {
        var source = new CancellationTokenSource();
        var message = new ProgressMessage("Working", cancellationTokenSource: source);
        // This command's can-execute predicate always returns false, so back navigation must not
        // run its body.
        message.CancelCommand = new AsyncAwaitBestPractices.MVVM.AsyncCommand(() =>
        {
            source.Cancel();
            return Task.CompletedTask;
        }, _ => false);
        using var viewModel = new ProgressViewModel(null!);
        await viewModel.OnAppeared(message);

        var args = new BackNavigationArgs();
        await viewModel.OnNavigateBack(args);

        // The view model still marks back navigation as handled, yet the source stays uncancelled
        // because the command refused to run.
        Assert.True(args.Handled);
        Assert.False(source.IsCancellationRequested);
    }

    [Fact]
    public async Task ProgressDialog_Disposed_NoLongerFollowsItsMessage()
    {
        var message = new ProgressMessage("Working");
        var viewModel = new ProgressViewModel(null!);
        await viewModel.OnAppeared(message);
        var changed = new List<string>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Dispose must cut the view model's subscription to the message. Clearing the list
        // afterwards drops any change notifications raised during Dispose itself, so only the
        // later status update is tested.
        viewModel.Dispose();
        changed.Clear();
        message.UpdateStatus("Saving");

        Assert.Empty(changed);
    }
}
