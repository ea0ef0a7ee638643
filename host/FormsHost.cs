// Stand-in for what the Android platform gives Xamarin.Forms on a device: the platform services,
// the device info, the system resources, the animation ticker and one main (UI) thread that runs
// what is posted to it. Nothing is drawn: pages and views live as objects only.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Galsanex.Host;

/// <summary>The main thread of the host: runs the actions posted to it, one at a time, in order.</summary>
public sealed class MainThread
{
    /// <summary>
    /// The queue is unbounded, so Post never blocks, and actions run in the order they were added.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public MainThread()
    {
        // A background thread does not keep the process alive once the other threads have ended.
        _thread = new Thread(Run) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == _thread;

    public void Post(Action action) => _queue.Add(action);

    public Task InvokeAsync(Action action)
    {
        // Continuations run asynchronously, so an awaiting caller is not resumed inline on the
        // main thread while the queued action is still completing.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            // The action's exception goes to the returned task instead of to the handler in Run.
            try { action(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    private void Run()
    {
        // Installing this context on the thread makes awaits that start here resume on the main
        // thread.
        SynchronizationContext.SetSynchronizationContext(new MainThreadContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // An exception from one action is logged, and the loop goes on with the next
                // action, so one failure does not stop the main thread.
                Console.Error.WriteLine($"Unhandled on the main thread: {ex}");
            }
        }
    }

    private sealed class MainThreadContext(MainThread thread) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => thread.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            // Runs inline when already on the main thread, because waiting there for its own queue
            // would deadlock. From any other thread, Send blocks until the action has run.
            if (thread.IsCurrent) d(state);
            else thread.InvokeAsync(() => d(state)).GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>Gives Xamarin.Forms what a device's platform project would before the app is created.</summary>
public static class FormsHost
{
    public static MainThread Init(string dataFolder)
    {
        var mainThread = new MainThread();
        // These services must be set before any forms code runs. The main thread created here
        // serves invocation, timers and the ticker.
        Device.PlatformServices = new HostFormsPlatform(mainThread, new HostIsolatedStorage(Path.Combine(dataFolder, "IsolatedStorage")));
        Device.Info = new HostDeviceInfo();
        Device.SetIdiom(TargetIdiom.Phone);
        DependencyService.Register<ISystemResourcesProvider, HostSystemResources>();
        Ticker.SetDefault(new HostTicker(mainThread));
        return mainThread;
    }

    /// <summary>
    /// What the platform's page renderers do as the flyout's detail is attached to the window and detached from it:
    /// the detail shown gets Appearing, the detail replaced gets Disappearing (each passed on to its page on top).
    /// </summary>
    public static void ShowPages(Application app) => app.PropertyChanged += WhenMainPageChanges;

    private static void WhenMainPageChanges(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only when MainPage becomes a FlyoutPage; other main pages get no Appearing from
        // here.
        if (e.PropertyName != nameof(Application.MainPage) || ((Application)sender!).MainPage is not FlyoutPage flyout)
        {
            return;
        }
        // Removing the handlers before adding them means setting the same flyout as MainPage again
        // does not attach them twice.
        flyout.PropertyChanging -= WhenDetailChanging;
        flyout.PropertyChanging += WhenDetailChanging;
        flyout.PropertyChanged -= WhenDetailChanged;
        flyout.PropertyChanged += WhenDetailChanged;
        flyout.Detail?.SendAppearing();
    }

    /// <summary>
    /// Runs before Detail is replaced, while the old detail is still set, so the old detail gets
    /// Disappearing.
    /// </summary>
    private static void WhenDetailChanging(object? sender, Xamarin.Forms.PropertyChangingEventArgs e)
    {
        if (e.PropertyName == nameof(FlyoutPage.Detail))
        {
            ((FlyoutPage)sender!).Detail?.SendDisappearing();
        }
    }

    /// <summary>
    /// Runs after the change, so the new detail gets Appearing. For example, swapping A for B sends
    /// Disappearing to A and then Appearing to B.
    /// </summary>
    private static void WhenDetailChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FlyoutPage.Detail))
        {
            ((FlyoutPage)sender!).Detail?.SendAppearing();
        }
    }

    private sealed class HostFormsPlatform(MainThread mainThread, IIsolatedStorageFile isolatedStorage) : IPlatformServices
    {
        /// <summary>
        /// True on every thread except the main one, so callers know to post the work instead of
        /// running it inline.
        /// </summary>
        public bool IsInvokeRequired => !mainThread.IsCurrent;

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => mainThread.Post(action);

        public Ticker CreateTicker() => new HostTicker(mainThread);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        /// <summary>
        /// Returns the upper-case hex of the SHA-1 hash of the input's UTF-8 bytes, which is always
        /// 40 hex digits.
        /// </summary>
        public string GetHash(string input) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(input)));

        string IPlatformServices.GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// NamedSize.Default and any unlisted value give 16, and useOldSizes has no effect.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Large => 22,
            NamedSize.Header => 96,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            NamedSize.Caption => 12,
            _ => 16,
        };

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new(new Size(0, 0));

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using var client = new HttpClient();
            // Reads the whole response into memory before returning, so the returned stream does
            // not depend on the client disposed here.
            return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => isolatedStorage;

        public void OpenUriAction(Uri uri) => Console.WriteLine($"Open {uri}");

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// Each tick posts the callback to the main thread, and a false return disposes the timer
        /// so no more ticks come. The variable is declared before it is assigned so the lambda can
        /// refer to it.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer? timer = null;
            timer = new Timer(_ => mainThread.Post(() =>
            {
                if (!callback())
                {
                    timer?.Dispose();
                }
            }), null, interval, interval);
        }
    }

    /// <summary>The app's isolated storage (what the image cache keeps): a folder under the data folder.</summary>
    private sealed class HostIsolatedStorage(string root) : IIsolatedStorageFile
    {
        private string Full(string path) => Path.Combine(root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        /// <summary>
        /// The UTC write time converts to a DateTimeOffset with zero offset.
        /// </summary>
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult<DateTimeOffset>(File.GetLastWriteTimeUtc(Full(path)));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            // Creates the root on first open, so a file can be written before any directory was
            // made.
            Directory.CreateDirectory(root);
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }

    private sealed class HostDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// A 1080 by 1920 pixel screen at a scaling factor of 3 gives the 360 by 640 scaled size.
        /// </summary>
        public override Size PixelScreenSize => new(1080, 1920);

        public override Size ScaledScreenSize => new(360, 640);

        public override double ScalingFactor => 3;
    }

    private sealed class HostSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>The animation ticker: its signals run on the main thread, as the device's frame callbacks do.</summary>
    private sealed class HostTicker(MainThread mainThread) : Ticker
    {
        private Timer? _timer;

        /// <summary>
        /// Fires every 16 ms, about 60 times a second, and each signal is posted to the main
        /// thread.
        /// </summary>
        protected override void EnableTimer() => _timer = new Timer(_ => mainThread.Post(() => SendSignals()), null, 16, 16);

        protected override void DisableTimer() => _timer?.Dispose();
    }
}
