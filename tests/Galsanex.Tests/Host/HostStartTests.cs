using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GARRINIX.Devices;
using System.Threading.Tasks;
using Galsanex.Host;

using Galsanex.ViewModel;
using Galsanex.Views.Licensing;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// The mobile app started ONCE per test run the way `dotnet run --project host -- &lt;data folder&gt;` starts it
/// (App keeps its composition graph in a static): App on the host's main thread with the host's platform
/// services, the licensing address at a refusing stand-in, a Hemisphere receiver played on a pseudo-terminal
/// handed as the receiver port. The data folder is deleted at the end.
/// </summary>
public sealed partial class HostedAppFixture : IAsyncLifetime
{
    private readonly DirectoryInfo _data = Directory.CreateTempSubdirectory("galsanex-host-");
    private readonly LicensingServerStandIn _licensing = new();

    public ReceiverOnPty Receiver { get; } = new(Galsanex.Tests.Devices.StandInKind.Hemisphere);

    public HostedApp Hosted { get; private set; } = null!;

    public Page Home { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Hosted = await HostedApp.Start(_data.FullName, _licensing.Address, Receiver.PortName);
        Home = await Hosted.WaitForScreen(TimeSpan.FromMinutes(1));
    }

    /// <summary>Runs on the app's main thread, as a tap on a bound control would.</summary>
    public Task<T> OnMainThread<T>(Func<Task<T>> action)
    {
        var result = new TaskCompletionSource<T>();
        _ = Hosted.MainThread.InvokeAsync(async () =>
        {
            try
            {
                result.SetResult(await action());
            }
            catch (Exception e)
            {
                result.SetException(e);
            }
        });
        return result.Task;
    }

    public Task OnMainThread(Func<Task> action) => OnMainThread(async () => { await action(); return true; });

    /// <summary>The topmost page the navigator shows (pages, then modals, then popups) once its view model is a <typeparamref name="TViewModel"/>.</summary>
    public async Task<TViewModel> WaitForScreen<TViewModel>(TimeSpan? timeout = null) where TViewModel : class
    {
        var navigator = Hosted.Services.Ioc.Get<GalsanexNavigator>();
        var until = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
        while (DateTime.UtcNow < until)
        {
            TViewModel? viewModel = null;
            await Hosted.MainThread.InvokeAsync(() => viewModel = navigator.GetNavigationStack().LastOrDefault()?.BindingContext as TViewModel);
            if (viewModel != null)
            {
                return viewModel;
            }
            await Task.Delay(100);
        }
        var shown = "";
        await Hosted.MainThread.InvokeAsync(() => shown = string.Join(" > ", navigator.GetNavigationStack().Select(p => $"{p.GetType().Name}({p.BindingContext?.GetType().Name})")));
        throw new TimeoutException($"No {typeof(TViewModel).Name} screen; shown: {shown}; {Log()}");
    }

    /// <summary>Back (the navigator's back command, as the back button) until the home screen is on top.</summary>
    public async Task BackToHome()
    {
        var navigator = Hosted.Services.Ioc.Get<GalsanexNavigator>();
        for (var i = 0; i < 10; i++)
        {
            var top = false;
            await Hosted.MainThread.InvokeAsync(() => top = navigator.GetNavigationStack().LastOrDefault()?.BindingContext is HomeScreenViewModel);
            if (top)
            {
                return;
            }
            await Back();
        }
        // A screen the menu shows as a section's root (About, Account) has no back: the menu's Projects item.
        await OnMainThread(() => new HomeScreenMessage().Show());
        await WaitForScreen<HomeScreenViewModel>();
    }

    /// <summary>
    /// The navigator's back command, as the back button runs it; failed, with the log, when it doesn't complete (a
    /// navigation waits for the one before it to finish), and at once while an earlier back still hangs.
    /// </summary>
    public async Task Back()
    {
        if (_hungBack?.IsCompleted == false)
        {
            throw new TimeoutException($"An earlier back has not completed; {Log()}");
        }
        var back = OnMainThread(() => ((AsyncAwaitBestPractices.MVVM.IAsyncCommand)Hosted.Services.Ioc.Get<GalsanexNavigator>().NavigateBackCommand).ExecuteAsync());
        if (await Task.WhenAny(back, Task.Delay(TimeSpan.FromSeconds(30))) != back)
        {
            _hungBack = back;
            throw new TimeoutException($"Back did not complete in 30 s; {Log()}");
        }
        await back;
    }

    private Task? _hungBack;

    /// <summary>Waits until the condition holds (read on the main thread).</summary>
    public async Task WaitUntil(Func<bool> condition, string what, TimeSpan? timeout = null)
    {
        var until = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
        while (DateTime.UtcNow < until)
        {
            var done = false;
            await Hosted.MainThread.InvokeAsync(() => done = condition());
            if (done)
            {
                return;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"Timed out waiting for {what}; {Log()}");
    }

    /// <summary>
    /// The log file the app writes to now: past its size NLog goes on in a numbered file (Log_01.txt, ...) and deletes
    /// the oldest, Log.txt first; null before the first line.
    /// </summary>
    public string? LogPath => Directory.Exists(Path.Combine(_data.FullName, "Internal", "logs"))
        ? new DirectoryInfo(Path.Combine(_data.FullName, "Internal", "logs")).GetFiles("Log*.txt").OrderBy(f => f.LastWriteTimeUtc).LastOrDefault()?.FullName
        : null;

    /// <summary>The prompts and toasts shown, and the end of the app log, for failure messages.</summary>
    public string Log()
    {
        var log = LogPath;
        var tail = log != null ? string.Join(Environment.NewLine, File.ReadLines(log).TakeLast(60)) : "";
        return $"shown: [{string.Join(" / ", Hosted.Services.Shown)}]{Environment.NewLine}{tail}";
    }

    public async Task DisposeAsync()
    {
        await Hosted.Stop();
        _licensing.Dispose();
        Receiver.Dispose();
        _data.Delete(true);
    }
}

[CollectionDefinition(Name)]
public sealed class HostedAppCollection : ICollectionFixture<HostedAppFixture>
{
    public const string Name = "Hosted app";
}

[Collection(HostedAppCollection.Name)]
public sealed class HostStartTests(HostedAppFixture app)
{
    [Fact]
    public void The_app_composes_its_graph_and_shows_the_home_screen_with_its_view_model()
    {
        var hosted = app.Hosted;

        Assert.IsType<HomeScreenPage>(app.Home);
        Assert.IsType<HomeScreenViewModel>(app.Home.BindingContext);
        Assert.True(Directory.Exists(hosted.Services.Locations.LocalUserProjectDatabasesRoot));

        // The platform's geolocation manager is served wrapped in its [Decorator] chain, once.
        var manager = hosted.Services.Ioc.Get<IGeolocationManager>();
        var chain = Chain(manager);
        Assert.True(chain.Length > 2);
        Assert.Contains(chain, m => m is CorrectedPositionSessionDecorator);
        Assert.Same(hosted.Services.GeoLocationManager, chain[^1]);
        Assert.Same(manager, hosted.Services.Ioc.Get<IGeolocationManager>());
    }

    /// <summary>
    /// Work scheduled on the main thread after a delay, whose delay has passed while the main thread was busy, does not
    /// run once its subscription is disposed before the main thread comes to it.
    /// </summary>
    [Fact]
    public async Task Delayed_main_thread_work_disposed_before_the_main_thread_runs_it_does_not_run()
    {
        var ran = false;
        using var busy = new System.Threading.ManualResetEventSlim();
        var held = new TaskCompletionSource();
        _ = app.Hosted.MainThread.InvokeAsync(() => { held.SetResult(); busy.Wait(); });
        await held.Task;

        var work = System.Reactive.Concurrency.Scheduler.Schedule(MainThreadScheduler.Default, TimeSpan.FromMilliseconds(10), () => ran = true);
        await Task.Delay(500);
        work.Dispose();
        busy.Set();
        await app.Hosted.MainThread.InvokeAsync(() => { });

        Assert.False(ran);
    }

    /// <summary>Each decorator keeps the manager it wraps in a field; followed from the outermost inwards.</summary>
    private static IGeolocationManager[] Chain(IGeolocationManager manager)
    {
        var chain = new List<IGeolocationManager> { manager };
        while (chain[^1].GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                   .Where(f => f.FieldType == typeof(IGeolocationManager))
                   .Select(f => f.GetValue(chain[^1]))
                   .FirstOrDefault(v => v != null) is IGeolocationManager inner)
        {
            chain.Add(inner);
        }
        return chain.ToArray();
    }
}
