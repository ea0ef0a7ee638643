using System;
using System.Diagnostics;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Messaging;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Galsanex.Ioc;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Utils;
using Galsanex.ViewModel;
using Galsanex.Views;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ILogger = LorroMex.Logging.ILogger;
using NLog;
using MainModule = Galsanex.Ioc.MainModule;

namespace Galsanex
{
    public partial class App : Application
    {
        
        /// <summary>
        /// Static, so the graph and shell outlive this App instance. A later App built in the same
        /// process reuses them in OnStart instead of composing again.
        /// </summary>
        private static IAppServiceContainer _compositionGraph;
        private readonly Func<IPlatformServices> _services;
        private readonly Stopwatch _iocBuildTimer = Stopwatch.StartNew();
        private static MainPage _shell;
        private static DorneBex.Mvvm.ViewNavigationHandler _screenRequests;
        private readonly Lazy<BannerViewModel> _bannerViewModel;

        public static ILogger GetLogger(string loggerName = null)
        {
            // Throws if called before OnStart has composed the graph.
            return _compositionGraph.Get<ILoggerProvider>().GetLogger(loggerName ?? "App");
        }

        public App(Func<IPlatformServices> services)
        {
            _services = services;

            InitializeComponent();
            AppThemeHelper.AttachApplication(this);

            MainPage = new LoadingPage();

            // Lazy, so the banner view model is resolved from the graph on first access, not
            // during construction when the graph may not exist yet.
            _bannerViewModel = new Lazy<BannerViewModel>(()=> _compositionGraph.Get<BannerViewModel>());
        }

        public ILogger Logger { get; private set; }

        public BannerViewModel BannerViewModel => _bannerViewModel?.Value;

        public async Task<bool> HandleBackButton()
        {
            // Returns false, meaning not handled, until OnStart has created the shell.
            if (_shell != null)
            {
                return await _shell.HandleBackButton();
            }

            return false;
        }

        public async Task HandleShare(SharedFile sharedFile, ShareAction shareAction)
        {
            var shareService = _compositionGraph.Get<IShareService>();
            var logger = _compositionGraph.Get<ILoggerProvider>().GetLogger("App");

            if (shareService == null)
            {
                return;
            }

            try
            {
                await shareService.HandleSharedFile(sharedFile, shareAction).ConfigureAwait(false);
            }
            catch (ShareException ex)
            {
                logger?.Error("Failed to handle sharing request", ex);
                // ShareException carries its own user-facing text. Any other exception gets the
                // generic message below.
                await UserNotification.ShowWarning(ex.GetFriendlyMessage(), StringResources.Oops);
            }
            catch (Exception ex)
            {
                logger?.Error("Failed to handle sharing request", ex);
                await UserNotification.ShowWarning(StringResources.SharedItemProcessingFailureMessage, StringResources.Oops);
            }
        }

        public void LogFatalError(Exception ex)
        {
            // This will be the last line that reaches the logger if an OOM/StackOverflow/etc exception happens
            // This should allow us to better diagnose crashes in the future
            Logger?.Fatal("A fatal error caused the application to crash", ex);
            // Forces buffered log entries to be written before the process goes down.
            LogManager.Flush();
        }

        #region Application Lifecycle

        protected override void OnResume()
        {
            _shell?.OnResume();
        }

        protected override void OnSleep()
        {
            Logger?.Info($"App {nameof(OnSleep)}");
            _shell?.OnSleep();
        }

        protected override void OnStart()
        {
            try
            {
                // Captured before the ??= below assigns the graph. It is true only when this
                // process has not yet composed the graph, and only that case runs the one-time
                // setup further down.
                var missingRecoveryCycle = _compositionGraph == null;

                _compositionGraph ??= ComposeGraph();
                var viewModelLocator = _compositionGraph.Get<IViewModelLocator>();

                if (_shell == null)
                {
                    var navigator = _compositionGraph.Get<GalsanexNavigator>();
                    _shell = new MainPage(navigator)
                    {
                        BindingContext = viewModelLocator.GetFromKernel<MainPageViewModel>(ViewContext.Application),
                    };
                }

                // Normal OnStart, just remount shell
                if (!missingRecoveryCycle)
                {
                    _shell.OnResume();
                    MainPage = _shell;
                    // A new App instance starts with a null Logger and skips ComposeGraph on this
                    // path, so the logger is fetched here.
                    Logger = _compositionGraph.Get<ILoggerProvider>().GetLogger("App");
                    return;
                }

                // Set up before the Task.Run below is started, so its exceptions go to this
                // handler.
                SafeFireAndForgetExtensions.Initialize();
                SafeFireAndForgetExtensions.SetDefaultExceptionHandling(e =>
                {
                    Logger?.Error(e.Message, e);
                });

                // The About page's advanced-mode tap turns the experimental features on or off, as the
                // desktop's About view does; the shell, as the graph, lives as long as the process.
                WeakReferenceMessenger.Default.Register<Galsanex.Themes.ActiveModeChangedMessage>(_shell, (_, m) =>
                    (m.Value as AboutViewModel)?.ToggleExperimentalModeCommand.ExecuteAsync(null).SafeFireAndForget());

                // This recovery path can happen when the app is in a corrupt state that isn't resolvable
                // In these situations, invoking any other views throughout the application can lead
                // to undefined behavior and hard crashes. To handle that, we have a stop point inside
                // the shell's view model that displays an error message. This will eliminate any route
                // from being presented and causing issues or crashing the app
                SqliteUtils.InitializeSqlite(new LorroMexLoggerAdapter(Logger));
                // Load runs off the UI thread. The shell is mounted on the main thread only after
                // Load finishes, and user validation starts only after that.
                Task.Run(async () =>
                {
                    // Allow these to run in sequence in hopes that it will leave _shell in a valid error state to be invoked to show errors to the user

                    await _shell.ViewModel.Load().ConfigureAwait(false);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _shell.OnResume();
                        MainPage = _shell;
                    });

                    await _shell.ViewModel.HandleStartupUserValidation().ConfigureAwait(false);
                }).SafeFireAndForget();
            }
            catch (Exception ex)
            {
                LogFatalError(ex);
                // Rethrown after logging so the startup failure still ends the app.
                throw;
            }
        }

        #endregion

        #region Dependency Injection

        private IAppServiceContainer ComposeGraph()
        {
            var services = _services();

            var ioc = (IAppServiceRegistrar) MainModule.Initialize(services);
            ioc.Register(() => new GalsanexNavigator(ioc.Get<IRouteProvider>(), ioc.Get<IViewModelLocator>(), ioc.Get<IToastService>(), ioc.Get<IUserNotificationService>(), ioc.Get<ILoggerProvider>().GetLogger("IShell")), true);
            // The decorator resolves GalsanexNavigator, so that type is registered first.
            ioc.Register<IViewNavigation>(() => new MissingRouteNotificationDecorator(ioc.Get<GalsanexNavigator>(), ioc.Get<ILoggerProvider>().GetLogger("GalsanexNavigator")), true);

            // Set here so the first-start path in OnStart has a logger before SqliteUtils and the
            // fire-and-forget handler use it.
            Logger = ioc.Get<ILoggerProvider>().GetLogger("App");
            Logger.Info($"Initialized DI services after {_iocBuildTimer.ElapsedMilliseconds} ms");

            // This class wraps analytics so we can handle App Center events, but it doesn't auto enable/disable to start receiving events.
            // Enable it here for event processing. Separate custom calls can be made to the analytic services for additional tracking
            if (services.Analytics is AnalyticsWrapper wrappedAnalytics)
            {
                wrappedAnalytics.Enable();
            }

            // Screen requests sent through the hub (message.Show()) reach the navigator from here on.
            _screenRequests = new DorneBex.Mvvm.ViewNavigationHandler(ioc.Get<IViewNavigation>(), ioc.Get<IViewModelLocator>(), ioc.Get<Microsoft.Extensions.Logging.ILoggerFactory>());

            return ioc;
        }

        #endregion
    }
}
