// The host program: starts the mobile app here in the place of the Android project (README).
// usage: dotnet run --project host -- <data folder> [<receiver port>]
using Xamarin.Forms;

namespace Galsanex.Host;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length is < 1 or > 2)
        {
            Console.Error.WriteLine("usage: Galsanex.Host <data folder> [<receiver port, e.g. a pseudo-terminal /dev/pts/N>]");
            return 2;
        }

        using var licensing = new LicensingServerStandIn();
        var hosted = await HostedApp.Start(args[0], licensing.Address, args.Length > 1 ? args[1] : null);
        var home = await hosted.WaitForScreen(TimeSpan.FromMinutes(1));
        Console.WriteLine($"Screen shown: {home.GetType().Name} ({home.BindingContext?.GetType().Name})");

        // Runs until Ctrl+C or the end of standard input.
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        _ = Task.Run(() => { while (Console.In.ReadLine() != null) { } stop.TrySetResult(); });
        await stop.Task;
        await hosted.Stop();
        return 0;
    }
}

/// <summary>The app running on the host: its main thread, its platform services and App itself.</summary>
public sealed class HostedApp
{
    private HostedApp(MainThread mainThread, HostPlatformServices services, App app)
    {
        MainThread = mainThread;
        Services = services;
        App = app;
    }

    public MainThread MainThread { get; }

    public HostPlatformServices Services { get; }

    public App App { get; }

    /// <summary>
    /// Creates App on the main thread with the host's services and runs its start (OnStart). The receiver port
    /// (a serial port or pseudo-terminal path) is listed as a location source beside the machine's serial ports.
    /// </summary>
    public static async Task<HostedApp> Start(string dataFolder, Uri licensingServer, string? receiverPort = null)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetFullPath(dataFolder));
        Directory.CreateDirectory(dataFolder);
        var mainThread = FormsHost.Init(Path.GetFullPath(dataFolder));
        var services = new HostPlatformServices(Path.GetFullPath(dataFolder), licensingServer, receiverPort: receiverPort);
        App? app = null;
        await mainThread.InvokeAsync(() =>
        {
            app = new App(() => services);
            Application.SetCurrentApplication(app);
            FormsHost.ShowPages(app);
            app.SendStart();
        });
        return new HostedApp(mainThread, services, app!);
    }

    /// <summary>The page the shell shows once it is mounted: the top of its navigation page.</summary>
    public async Task<Page> WaitForScreen(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            Page? page = null;
            await MainThread.InvokeAsync(() => page = (App.MainPage as FlyoutPage)?.Detail is NavigationPage navigation ? navigation.CurrentPage : null);
            if (page?.BindingContext != null)
            {
                return page;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("The shell showed no screen.");
    }

    public Task Stop() => MainThread.InvokeAsync(() => App.SendSleep());
}
