/*
 * Shell-based navigator that turns screen requests into route URIs and drives page creation,
 * appearance, back handling and teardown. ShowView and HideView choose a destination or a page to
 * remove while holding a navigation lock, then hand off to the base Navigate. CreatePageForRoute
 * builds each page and attaches a NavigationCompletion through PageNavigationBehavior.
 * HandleAppearingPage, CanPop, AfterHidden and HandleDisappearedPage later read that completion to
 * run the message's appearing, appeared and disappearing steps. A message that is hidden or no
 * longer wanted while showing short-circuits straight to waiting for its disappearance. Toast and
 * user notification requests from the static NotificationHub are routed to their services.
 */
using DorneBex.Mvvm.ViewModel;
using LorroMex;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Rg.Plugins.Popup.Pages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Galsanex.Services;
using Galsanex.Views;
using Galsanex.Views.Behaviors;
using Xamarin.Forms;

namespace Galsanex
{
    public class GalsanexNavigator : NavigationPageShell, IViewNavigation
    {
        /// <summary>
        /// Absolute URI of the home screen; NavigateHome checks CurrentLocation against its string
        /// with a case-insensitive comparison to report success.
        /// </summary>
        public static readonly Uri HomeUri = new Uri("galsanex://home");

        /// <summary>
        /// Route string that the base navigation treats as one step back.
        /// </summary>
        private const string GoBackUri = "..";

        private readonly ILogger _logger;
        private readonly IRouteProvider _routeProvider;
        private readonly IToastService _toastService;
        private readonly IUserNotificationService _userNotificationService;
        private readonly IViewModelLocator _viewModelLocator;

        public event EventHandler ScreenChanged;

        public GalsanexNavigator(
            IRouteProvider routeProvider,
            IViewModelLocator viewModelLocator,
            IToastService toastService,
            IUserNotificationService userNotificationService,
            ILogger logger) : base(logger)
        {
            _routeProvider = routeProvider ?? throw new ArgumentNullException(nameof(routeProvider));
            _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
            _toastService = toastService ?? throw new ArgumentNullException(nameof(toastService));
            _userNotificationService = userNotificationService ?? throw new ArgumentNullException(nameof(userNotificationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // The back command navigates "..". It is blocked only when the current screen
            // explicitly sets IsNavigationPrevented to true, so a missing screen does not block
            // it.
            this.NavigateBackCommand = new AsyncAwaitBestPractices.MVVM.AsyncCommand(() => GoToAsync(GoBackUri), _ => CurrentScreen?.IsNavigationPrevented != true);

            // Static hub events are subscribed here, so notifications raised anywhere in the app
            // reach this navigator's services.
            NotificationHub.UserNotificationRequest += OnUserNotificationRequested;
            NotificationHub.ToastNotificationRequest += OnToastNotificationRequested;
        }

        public ICommand NavigateBackCommand { get; }

        /// <summary>
        /// True when there is a page to go back to and the current screen does not prevent it.
        /// </summary>
        public bool CanNavigateBack() => GetNavigationStack().Count > 1 && NavigateBackCommand.CanExecute(null);

        public ScreenChangeMessage CurrentScreen
        {
            get
            {
                if (this.CurrentPage == default)
                {
                    return null;
                }

                // Null when the top page carries no completion, such as a page not built by
                // CreatePageForRoute or one already cleared by HandleDisappearedPage.
                return PageNavigationBehavior.GetCompletion(CurrentPage)?.Message;
            }
        }

        public IReadOnlyList<ScreenChangeMessage> Stack
        {
            get
            {
                var pages = GetNavigationStack();
                // Unlike CurrentScreen, this dereferences every completion, so each page in the
                // stack must still carry one when Stack is read.
                return pages.Select(p => PageNavigationBehavior.GetCompletion(p).Message).ToList();
            }
        }

        /// <summary>
        /// True only while NavigateHome is running; the finally block there resets it.
        /// </summary>
        public bool IsNavigatingHome { get; private set; }

        public async Task ShowView(ScreenRequest request)
        {
            // The route is looked up before the lock is taken, so an unknown request throws
            // without waiting on other navigation.
            var route = _routeProvider.GetRoute(request.Message);
            if (route == null)
            {
                throw new MissingRouteException("A route for the screen request could not be found", (request.Message as IRoutableScreenRequest)?.RouteName ?? request.Message.GetType().Name);
            }

            // The lock is held until this method returns, which covers the whole Navigate call it
            // is handed to.
            using var navigationLock = await this.GetNavigationLock().ConfigureAwait(false);

            _logger.Debug("Received screen request via " + route.MessageType.Name);

            Uri destinationUri;
            // A route host always goes to its first route, whatever the current location.
            if (route.IsRouteHost())
            {
                destinationUri = route.Routes[0];
            }
            else if (this.CurrentLocation is null)
            {
                // With no current location, relative routes cannot be resolved, so only an
                // absolute route is usable.
                destinationUri = route.Routes.FirstOrDefault(r => r.IsAbsoluteUri);
                if (destinationUri == null)
                {
                    _logger.Error("Failed to find route for " + route.RouteName + " " + request.Message.GetType().Name);
                    throw new ArgumentException("The request does not match a global route and no current route is available for relative navigation.");
                }
            }
            else
            {
                destinationUri = route.Routes.FirstOrDefault(r => r.IsAbsoluteUri && r.OriginalString.StartsWith(CurrentLocation.OriginalString, StringComparison.OrdinalIgnoreCase));
                if (destinationUri == null)
                {
                    var routeUri = route.Routes.FirstOrDefault(r => !r.IsAbsoluteUri);
                    if (routeUri == null)
                    {
                        throw new ArgumentException("The request does not match a global route and no route is available for relative navigation.");
                    }

                    // Otherwise the first relative route is appended to the current location by
                    // CombineUris.
                    destinationUri = GalsanexRoute.CombineUris(CurrentLocation, routeUri);
                }
            }

            // The resolved route and the original request travel with the navigation, so
            // GetCompletion reuses the caller's message instead of resolving the route again.
            var navigationRequest = new ScreenNavigationRequest(destinationUri, request, route);

            await Navigate(navigationRequest, navigationLock).ConfigureAwait(false);
        }

        public async Task HideView(ScreenRequest request)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            using var navigationLock = await GetNavigationLock().ConfigureAwait(false);

            var requestName = (request.Message as IRoutableScreenRequest)?.RouteName ?? request.Message.GetType().Name;

            _logger.Debug("Recevied hide screen request for " + requestName);

            // Completion of the top page, or null when the stack is empty.
            var location = CurrentPage != null ? PageNavigationBehavior.GetCompletion(CurrentPage) : default;

            // Case 1: request is for the current top page
            if (IsMatch(location))
            {
                _logger.Debug("Hide request matches current location");
                // The held lock is handed to Navigate so the back navigation runs under this same
                // lock.
                await Navigate(new NavigationRequest(GoBackUri), navigationLock).ConfigureAwait(false);
                return;
            }

            // Case 2: request is for a page in navigation stack but not at top, remove it and shuffle
            var matchingPage = GetNavigationStack().FirstOrDefault(p => IsMatch(PageNavigationBehavior.GetCompletion(p)));
            if (matchingPage != null)
            {
                _logger.Debug("Hide request is for location down the stack");

                await RemovePage(matchingPage).ConfigureAwait(false);

                var stack = GetNavigationStack();

                var firstPart = PageNavigationBehavior.GetCompletion(stack.First()).RouteUri.OriginalString;
                var stackPart = string.Join("/", stack.Skip(1).Select(p => PageNavigationBehavior.GetCompletion(p).RouteUri.Segments.LastOrDefault()));
                var combined = firstPart + "/" + stackPart;

                CurrentLocation = new Uri(combined);

                // The lock is released before disappear handling, so other navigation can proceed
                // while the removed page's handlers run.
                navigationLock.Dispose();

                await HandleDisappearedPage(matchingPage).ConfigureAwait(false);

                _logger.Debug($"The current location has changed to {CurrentLocation}");

                return;
            }

            // Case 3: view was never pushed
            await request.OnDisappearing(this, request.ViewModel, false, new CancelEventArgs()).ConfigureAwait(false);

            // A page matches when it carries the same message instance or, when the request has a
            // view model, when its message holds that same view model.
            bool IsMatch(NavigationCompletion location)
            {
                if (location is null)
                {
                    return false;
                }

                if (location?.Message == request.Message)
                {
                    return true;
                }

                if (request.ViewModel != null)
                {
                    return location?.Message?.GetViewModel() == request.ViewModel;
                }

                return false;
            }

            // Reached only in case 3, after OnDisappearing, to tell a never-shown request apart
            // from one that was shown and is gone.
            if (!request.Message.HasBeenShown)
            {
                _logger.Error($"Received hide request for '{requestName}' but it was never shown.");
                return;
            }

            _logger.Warn($"Received hide request for '{requestName}' but it is not showing");
        }

        public async Task<bool> NavigateHome()
        {
            try
            {
                _logger.Debug("Navigating home");

                this.IsNavigatingHome = true;

                await GoToAsync(HomeUri.OriginalString).ConfigureAwait(false);

                // Returns false when navigation ended somewhere other than home, for example when
                // CanPop refused to pop a page.
                return this.CurrentLocation?.OriginalString.Equals(HomeUri.OriginalString, StringComparison.OrdinalIgnoreCase) == true;
            }
            finally
            {
                this.IsNavigatingHome = false;
            }
        }

        public Task<bool> GoToAsync(string route)
        {
            // A plain NavigationRequest makes GetCompletion resolve the route from the destination
            // URI and create the message and view model itself.
            return Navigate(new NavigationRequest(route));
        }

        public override async Task<bool> HandleBackButton()
        {
            // Order: with no screen view model, or one that refuses back navigation, the
            // IsBackPrevented check and base handling apply. Otherwise the view model's
            // OnNavigateBack may consume the press, and if it does not, base handling runs.
            var screenVm = CurrentScreen?.GetViewModel() as IScreenViewModel;
            if (screenVm is null)
            {
                return await InternalHandleBackButton();
            }

            if (!screenVm.CanNavigateBack())
            {
                return await InternalHandleBackButton();
            }

            var args = new BackNavigationArgs();
            await screenVm.OnNavigateBack(args).ConfigureAwait(false);
            if (args.Handled)
            {
                return true;
            }

            return await base.HandleBackButton().ConfigureAwait(false);
        }

        private async Task<bool> InternalHandleBackButton()
        {
            // Returning true reports the press as consumed, so nothing is popped.
            if (CurrentScreen?.IsBackPrevented == true)
            {
                _logger.Warn($"Back button press prevented by {CurrentScreen}");

                return true;
            }

            return await base.HandleBackButton().ConfigureAwait(false);
        }

        /// <summary>
        /// A reshow follows when the closed page asks for one or when the page now on top is
        /// flagged as needing it; disappear handling and the reshow run concurrently. The page
        /// reshown is the one uncovered, read before the disappear handling, whose handlers may
        /// already be showing a new screen over it (that screen has its own first appearance).
        /// </summary>
        protected override async Task AfterHidden(Page page)
        {
            var location = PageNavigationBehavior.GetCompletion(page);
            var top = GetNavigationStack().LastOrDefault();

            // The closed page's own flag is checked first, and the uncovered top page's
            // NeedsToBeReshown flag is checked only when that flag is false.
            var closeCausesReshow = page.PageCloseCausesReshow(location);
            if (!closeCausesReshow)
            {
                var reshow = GetNavigationStack().LastOrDefault() is { } topPage && PageNavigationBehavior.GetNeedsToBeReshown(topPage);
                closeCausesReshow = reshow;
            }

            await Task.WhenAll(
                HandleDisappearedPage(page),
                closeCausesReshow ? this.ReshowTopPage(top) : Task.CompletedTask
            ).ConfigureAwait(false);
        }

        protected override async Task AfterNavigated(NavigationRequest request)
        {
            var topEnabled = false;
            // Walks from the top down and skips only the popups lying above the first normal page.
            // For example, [A, B, Popup] reversed is [Popup, B, A], so B gets its progress bar
            // enabled and A has its bar disabled.
            this.GetNavigationStack()
                .Reverse()
                .SkipWhile(p => p is PopupPage) // ignore popups
                .ForEach(p =>
                {
                    // For stack pages, we only enable the top one. The bar on lower ones remain
                    if (!topEnabled)
                    {
                        p.GetBehavior<AppProgressBehavior>()?.Enable();
                        topEnabled = true;
                        return;
                    }

                    p.GetBehavior<AppProgressBehavior>()?.Disable();
                });

            // Completion is set only when CreatePageForRoute ran for this request. Waiting for
            // appearing and appeared here means ScreenChanged fires only after the new screen has
            // finished both.
            var completion = request.Completion;
            if (completion != default)
            {
                await completion.WaitForOnAppearing().ConfigureAwait(false);
                await completion.WaitForOnAppeared().ConfigureAwait(false);
            }

            await base.AfterNavigated(request).ConfigureAwait(false);
            await this.ScreenChanged.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
        }

        protected override Task BeforeNavigating(Uri currentLocation, NavigationRequest request, NavigationPlan plan)
        {
            // The destination's progress bar is enabled before navigation starts, ahead of the
            // pass in AfterNavigated.
            if(plan.DestinationPage != default)
            {
                plan.DestinationPage.GetBehavior<AppProgressBehavior>()?.Enable();
            }

            return base.BeforeNavigating(currentLocation, request, plan);
        }

        protected override async Task<bool> CanPop(Page page)
        {
            var location = PageNavigationBehavior.GetCompletion(page);
            // A page without a completion or message can always be popped.
            IViewNavigationControl nc = location?.Message;
            if (nc == default)
            {
                return true;
            }

            var cancelArgs = new CancelEventArgs();
            // The message's disappearing handlers may set Cancel to keep the page; the reshow flag
            // is passed so they can tell the two cases apart.
            await nc.OnDisappearing(this, location.Message.GetViewModel(), location.Message.IsReshow, cancelArgs).ConfigureAwait(false);
            if (!cancelArgs.Cancel)
            {
                return true;
            }

            _logger.Debug($"Navigation cancelled by {location.Route.ViewModelType.Name} at location {location.RouteUri}");

            return false;
        }

        protected override Page CreatePageForRoute(NavigationRequest request, NavigationPlan plan)
        {
            var completion = GetCompletion(request, plan.Destination);

            // The route's page builder creates the page, and the behavior, navigator and
            // completion attached below are what the appearing, pop and teardown steps later read.
            var page = completion.Route.PageBuilder.Invoke();

            page.Behaviors.Add(new PageNavigationBehavior());
            PageNavigationBehavior.SetNavigator(page, this);
            PageNavigationBehavior.SetCompletion(page, completion);

            // Stored on the request so AfterNavigated can await this page's appearance.
            request.Completion = completion;
           
            // OnAppearing starts before the page is shown; HandleAppearingPage and AfterNavigated
            // await the same completion.
            completion.StartOnAppearing(this);

            return page;
        }


        protected NavigationCompletion GetCompletion(NavigationRequest navigationRequest, Uri destinationUri)
        {
            GalsanexRoute route;
            ScreenChangeMessage message;

            // A screen request already carries its route and message. Any other request resolves
            // the route from the URI, builds the message from it, resolves a ViewModelBase through
            // the locator and attaches it to the message.
            if (navigationRequest is ScreenNavigationRequest request)
            {
                route = request.Route;
                message = request.ScreenRequest.Message;
            }
            else
            {
                route = _routeProvider.GetRoute(destinationUri);
                if (route == null)
                {
                    throw new ArgumentException("A route for the navigation request could not be found", nameof(navigationRequest));
                }

                message = route.MessageBuilder.Invoke(destinationUri);

                var vmType = message.GetViewModelType();
                // ViewContext and NewInstance from the message decide which instance the locator
                // returns.
                var vmObj = _viewModelLocator.GetFromKernel(vmType, message.ViewContext, message.NewInstance) as ViewModelBase;
                if (vmObj is null)
                {
                    throw new ArgumentException($"A view model of type {vmType.Name} could not be created as a {nameof(ViewModelBase)}");
                }

                if (message is IViewNavigationControl vnc)
                {
                    vnc.ViewModel = vmObj;
                }
                else
                {
                    throw new ArgumentException($"A screen change message was created for this request but a view model cannot be associated with the message");
                }
            }

            return new NavigationCompletion(destinationUri, route, message);
        }

        internal async Task HandleAppearingPage(Page page)
        {
            var navigationCompletion = PageNavigationBehavior.GetCompletion(page);
            if (navigationCompletion == null)
            {
                return;
            }

            // Runs on the first appearance, or on every appearance when the page is flagged to
            // repeat OnAppearing and OnAppeared.
            if (!PageNavigationBehavior.GetHasAppearedOnce(page) || PageNavigationBehavior.GetCallOnAppearingAndOnAppearedEveryTime(page))
            {
                _logger.Debug($"View appearing for {navigationCompletion.RouteUri}");

                // Set binding context
                PageNavigationBehavior.SetCompletion(page, navigationCompletion);
                PageNavigationBehavior.SetHasAppearedOnce(page, true);

                var viewModel = navigationCompletion.Message.GetViewModel();

                // The binding context is assigned only when it differs, so a page appearing again
                // is not rebound to the same view model.
                if (page.BindingContext != viewModel)
                {
                    page.BindingContext = viewModel;
                }

                try
                {
                    await navigationCompletion.WaitForOnAppearing().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failed OnAppearing completes the appeared stage with the error, and
                    // OnAppeared and the short-circuit check are skipped.
                    navigationCompletion.CompleteOnAppeared(ex);

                    _logger.Error($"An error occurred during OnAppearing for {navigationCompletion.RouteUri}", ex);
                    return;
                }

                _logger.Debug($"View appeared for {navigationCompletion.RouteUri}");

                try
                {
                    try
                    {
                        // An OnAppeared error is recorded on the completion; the finally block
                        // still completes the appeared stage without an error and then checks for
                        // a short circuit.
                        await OnAppeared(navigationCompletion);
                    }
                    catch (Exception ex)
                    {
                        navigationCompletion.CompleteOnAppeared(ex);
                    }
                }
                finally
                {
                    navigationCompletion.CompleteOnAppeared();

                    // If the completion is already canceled, invoke the disappearing let go of resources
                    try
                    {
                        // Errors while waiting for the short-circuit disappearance are logged and
                        // not rethrown, so they do not surface from the appearance handling.
                        await HandleCancelDuringShowing(navigationCompletion).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("An error occurred during navigation short circuit", ex);
                    }
                }
            }
        }

        private async Task HandleDisappearedPage(Page page)
        {
            // A page with no completion only has its binding context cleared. Otherwise the
            // completion's disappear handlers run first, and the main-thread teardown in finally
            // always follows, even when they throw.
            var location = PageNavigationBehavior.GetCompletion(page);

            try
            {
                if (location == null)
                {
                    await Device.InvokeOnMainThreadAsync(() => page.BindingContext = null);
                    return;
                }

                await location.CompleteOnDisappeared(this).ConfigureAwait(false);
            }
            finally
            {
                // Teardown detaches the view model, disables the progress and banner behaviors and
                // removes the completion, navigator and behaviors, so later lookups on this page
                // find no completion.
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    page.BindingContext = null;
                    AppProgressBehavior.SetIsEnabled(page, false);
                    AppBannerBehavior.SetIsEnabled(page, false);
                    PageNavigationBehavior.SetCompletion(page, null);
                    PageNavigationBehavior.SetNavigator(page, null);

                    page.RemoveBehavior<ActionBarBehavior>();
                    page.RemoveBehavior<PageNavigationBehavior>();
                });
            }
        }

        /// <summary>
        /// A message short-circuits when a hide was requested, or when it is neither showing nor
        /// asked to show. For example, IsShowing false with IsShowRequested false returns true.
        /// </summary>
        private bool IsMessageShortCircuiting(ScreenChangeMessage message)
        {
            if (message.IsHideRequested)
            {
                return true;
            }

            if (!message.IsShowing && !message.IsShowRequested)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// async void handler: any error from the toast service is caught and logged here, since no
        /// caller can await this method.
        /// </summary>
        private async void OnToastNotificationRequested(object sender, NotificationEventArgs<ToastNotification> e)
        {
            _logger.Info($"TOAST {e.Notification.Severity} '{e.Notification.Caption}' '{e.Notification.Message}'");

            try
            {
                await _toastService.Show(e.Notification).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warn("An error occurred while waiting for a toast notification", ex);
            }
        }

        private async void OnUserNotificationRequested(object sender, NotificationEventArgs<UserNotification> e)
        {
            // The user notification service receives the navigator's logger through a LorroMex
            // adapter.
            await _userNotificationService.Show(e.Notification, new LorroMexLoggerAdapter(_logger)).ConfigureAwait(false);
        }

        /// <summary>
        /// Handle case where a page was closed and top of stack needs shown. Typically page was shown by backgounding the app
        /// </summary>
        private Task ReshowTopPage(Page top)
        {
            if (top is null)
            {
                return Task.CompletedTask;
            }
            // The reshow flag is cleared before any checks, so it is reset even when no handlers
            // run below.
            PageNavigationBehavior.SetNeedsToBeReshown(top, false);

            var topCompletion = PageNavigationBehavior.GetCompletion(top);
            var topMessage = topCompletion?.Message;
            IViewNavigationControl viewNavigationControl = topMessage;
            if (viewNavigationControl == default)
            {
                return Task.CompletedTask;
            }

            if (this.IsMessageShortCircuiting(topMessage))
            {
                // A message already short-circuiting skips the appearing handlers and only waits
                // for its disappearance.
                return topCompletion.WaitForOnDisappeared();
            }

            // Runs on the thread pool with isReshow true. Short-circuiting is checked again after
            // OnAppearing because that handler may itself request a hide.
            return Task.Run(async () =>
            {
                var viewModel = topMessage.GetViewModel();
                await viewNavigationControl.OnAppearing(this, viewModel, true).ConfigureAwait(false);
                if (this.IsMessageShortCircuiting(topMessage))
                {
                    await topCompletion.WaitForOnDisappeared().ConfigureAwait(false);
                }
                else
                {
                    await viewNavigationControl.OnAppeared(this, viewModel, true).ConfigureAwait(false);
                }
            });
        }

        private Task OnAppeared(NavigationCompletion nc)
        {
            var message = nc.Message;

            if (message is IViewNavigationControl viewMessage)
            {
                if (this.IsMessageShortCircuiting(message))
                {
                    return Task.CompletedTask;
                }

                // OnAppeared runs on the thread pool with isReshow false, unless the message
                // short-circuited before appearance finished.
                return Task.Run(() => viewMessage.OnAppeared(this, message.GetViewModel(), false));
            }

            return Task.CompletedTask;
        }

        private Task HandleCancelDuringShowing(NavigationCompletion nc)
        {
            var message = nc.Message;
            // Covers a hide that arrived while the page was still appearing; waiting for the
            // disappearance lets those resources be released.
            if (this.IsMessageShortCircuiting(message))
            {
                return nc.WaitForOnDisappeared();
            }

            return Task.CompletedTask;
        }
    }
}
