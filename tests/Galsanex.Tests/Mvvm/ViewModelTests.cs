/*
 * Tests view model helpers. DisposeWith ties a resource's lifetime to a view model. A validated
 * setter keeps errors for each property. A read-only property follows an observable and notifies
 * its owner. A command created by Command.Create runs one execution at a time.
 */
using System.ComponentModel;
using System.Reactive.Subjects;
using AsyncAwaitBestPractices.MVVM;
using Mvvm.Core.ViewModel;
using Xunit;

namespace Galsanex.Tests.Mvvm;

public class ViewModelTests
{
    [Fact]
    public void DisposeWith_ReleasesTheResource_WhenABaseViewModelIsDisposed()
    {
        var viewModel = new PlainViewModel();
        // DisposeWith returns the resource it was given, so the same object can be checked before
        // and after the view model is disposed.
        var resource = new System.Reactive.Disposables.BooleanDisposable().DisposeWith(viewModel);

        Assert.False(resource.IsDisposed);
        viewModel.Dispose();
        Assert.True(resource.IsDisposed);
    }

    public sealed class PlainViewModel : DorneBex.Mvvm.ViewModel.ViewModelBase
    {
    }

    [Fact]
    public void ValidatedSet_RaisesTheChange_AndKeepsErrorsPerProperty()
    {
        using var viewModel = new TestViewModel();
        var changed = new List<string>();
        ((INotifyPropertyChanged)viewModel).PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Whitespace alone counts as blank. The change is still raised and the value stored, even
        // though it fails validation.
        viewModel.Name = " ";
        Assert.Contains(nameof(TestViewModel.Name), changed);
        Assert.True(viewModel.HasErrors);
        Assert.Equal(new[] { "Name is blank" }, viewModel.GetErrors(nameof(TestViewModel.Name)).Cast<string>());

        viewModel.Name = "Plot 7";
        Assert.False(viewModel.HasErrors);
    }

    [Fact]
    public void ReadOnlyObservableProperty_FollowsItsSource_AndNotifiesTheOwner()
    {
        using var owner = new TestViewModel();
        var changed = new List<string>();
        ((INotifyPropertyChanged)owner).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        var source = new Subject<int>();

        // The property takes every value the subject pushes and raises PropertyChanged on the
        // owner under the name given here, "Count".
        using var property = source.AsReadOnlyObservableProperty(owner, "Count");
        source.OnNext(5);

        Assert.Equal(5, property.Value);
        Assert.Equal(new[] { "Count" }, changed);
        var late = 0;
        // A new subscriber receives the current value straight away, so `late` is 5 before any
        // further push.
        using (property.Subscribe(v => late = v))
            Assert.Equal(5, late);
    }

    [Fact]
    public async Task SingleExecutionCommand_RunsOnceAtATime_AndIsDisabledMeanwhile()
    {
        var runs = 0;
        var release = new TaskCompletionSource();
        IAsyncCommand command = global::Mvvm.Core.Command.Create(async () =>
        {
            runs++;
            await release.Task;
        }, (Func<bool>)null);

        var first = command.ExecuteAsync();
        Assert.False(command.CanExecute(null));
        // A second ExecuteAsync while the first is still waiting returns without running the body,
        // so runs stays 1.
        await command.ExecuteAsync();
        Assert.Equal(1, runs);

        release.SetResult();
        await first;
        // Once the first run finishes, the command can execute again.
        Assert.True(command.CanExecute(null));
    }
}
