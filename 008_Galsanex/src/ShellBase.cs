using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;
using Mvvm.Core;
using Xamarin.Forms;

namespace Galsanex
{
    /// <summary>
    ///     Handles navigation and determines the display page.
    /// </summary>
    public abstract class ShellBase : IShell
    {
        /// <summary>
        /// With an initial and maximum count of one, only one navigation runs at a time and later
        /// callers wait for the lock.
        /// </summary>
        private readonly SemaphoreSlim _navigationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Pages popped during a navigation wait here and are hidden only after the stack change
        /// completes. The list is replaced, never mutated, so each flush takes a consistent
        /// snapshot.
        /// </summary>
        private ImmutableList<Page> _deferredHides = ImmutableList<Page>.Empty;
        private readonly ILogger _logger;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ShellBase"/> class.
        /// </summary>
        /// <param name="logger">The logger object to push logs out to.</param>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="logger"/> is <see langword="null" />.
        /// </exception>
        protected ShellBase(ILogger logger)
        {
           _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        ///     Gets the current location related to the Source of the ContentView.
        /// </summary>
        /// <value>The location.</value>
        public Uri CurrentLocation { get; protected set; }

        /// <summary>
        ///     Gets the current content page.
        /// </summary>
        /// <value>The content page.</value>
        public Page CurrentPage { get; private set; }

        /// <summary>
        ///     Tells the IShell to navigate to the provided request location.
        /// </summary>
        /// <param name="request">The location request.</param>
        public async Task<bool> Navigate(NavigationRequest request)
        {
            _logger.Debug($"Navigation to {request.Location} requested");

            // The lock is handed to the overload below, which disposes it on every exit path.
            using (var navigationLock = await GetNavigationLock().ConfigureAwait(false))
            {
                return await Navigate(request, navigationLock).ConfigureAwait(false);
            }
        }

        /// <summary>
        ///     Handles the scenario when the back button is pressed from whatever platform the application is running on.
        /// </summary>
        public virtual async Task<bool> HandleBackButton()
        {
            // Returns false without navigating when there is no location yet or it is already the
            // root path "/". Otherwise it requests the parent location "..".
            return CurrentLocation is null || CurrentLocation.LocalPath == "/"
                ? false
                : await Navigate(new NavigationRequest("..")).ConfigureAwait(false);
        }

        /// <summary>
        ///     Attempts to shift focus to the specified location.
        /// </summary>
        /// <param name="request">The request to the locaiton.</param>
        /// <param name="navigationLock">The Disposable object that locks navigation from being performed elsewhere.</param>
        /// <returns>A value indicating whether the navigation was completed.</returns>
        protected async Task<bool> Navigate(NavigationRequest request, IDisposable navigationLock)
        {
            try
            {
                // The plan is computed against the current location and stack. When the request
                // switches roots, it is rebuilt below from the new root's state.
                var plan = NavigationPlan.Create(CurrentLocation, request.Location, GetNavigationStack());
                // A different host means a different navigation root. With no current location the
                // null host never matches, so the first navigation always goes through this
                // branch.
                if (plan.Destination.Host != CurrentLocation?.Host)
                {
                    // A root switch must target the bare root of the new host, with no query
                    // parameters and nothing deeper. Otherwise it throws before the root changes.
                    if (!string.IsNullOrWhiteSpace(NavigationPlan.GetQueryParameters(plan.Destination)))
                    {
                        throw new ArgumentException(
                            "Switching navigation roots and providing query parameters is not allowed");
                    }

                    if (GalsanexRoute.CreateAbsoluteUri(plan.Destination.Host) !=
                        NavigationPlan.NormalizeLocation(plan.Destination))
                    {
                        throw new ArgumentException(
                            "Switching navigation roots and performing a new navigation is not allowed");
                    }

                    _logger.Debug("Navigating to new route host " + plan.Destination.Host);
                    await ChangeRouteHost(request).ConfigureAwait(false);
                    // Location and page now come from the top of the new root's stack, not from
                    // the request.
                    CurrentPage = GetNavigationStack().LastOrDefault();
                    CurrentLocation = PageNavigationBehavior.GetCompletion(CurrentPage).RouteUri;

                    // We successfully switched nav roots, so recalculate the plan for going back to the current
                    // location.
                    plan = NavigationPlan.Create(CurrentLocation, CurrentLocation, GetNavigationStack());
                    if (plan.Popping.Count > 0)
                    {
                        throw new ArgumentException(
                            "Switching navigation roots and navigating back is not allowed");
                    }
                }

                _logger.Debug($"Proceeding with navigation from {CurrentLocation} with plan {plan}");

                // Runs before the Navigating event, so it executes even when a handler then
                // cancels.
                await BeforeNavigating(CurrentLocation, request, plan).ConfigureAwait(false);

                var args = new NavigatingEventArgs(CurrentLocation, request, plan);
                await RaiseNavigating(args).ConfigureAwait(false);

                // If a root switch already happened above, cancelling here leaves the new root's
                // location and page in place.
                if (args.IsCanceled)
                {
                    _logger.Info("Navigation cancelled by event handler");
                    return false;
                }

                // Runs on the thread pool; only page creation inside it is marshalled to the main
                // thread.
                var success = await Task.Run(() => PerformNavigation(args)).ConfigureAwait(false);
                if (!success)
                {
                    return false;
                }

                // State changes only after a successful navigation. A refused pop or a
                // cancellation keeps the previous location and page.
                CurrentLocation = args.Plan.Destination;
                CurrentPage = GetNavigationStack().LastOrDefault();

                // So we can serialize
                var cleanupTask = Task.Run(async () => await AfterNavigated(request).ConfigureAwait(false));
                // Released before awaiting cleanup, so a waiting navigation can start while popped
                // pages are still being hidden.
                navigationLock.Dispose();

                await cleanupTask.ConfigureAwait(false);
                // Raised only after cleanup. If hiding a page throws, Navigated is skipped and the
                // error reaches the caller.
                await RaiseNavigated(new NavigatedEventArgs(CurrentLocation)).ConfigureAwait(false);

                _logger.Debug($"Successfully navigated to {CurrentLocation}");
                return true;
            }
            finally
            {
                // Releases the lock on every exit, including exceptions and false results.
                navigationLock.Dispose();
            }
        }

        protected virtual Task BeforeNavigating(Uri currentLocation, NavigationRequest request, NavigationPlan plan) =>
            Task.CompletedTask;

        /// <summary>
        ///     Gets the navigation lock.
        /// </summary>
        protected ValueTask<IDisposable> GetNavigationLock() => _navigationGate.WaitAsyncAsDisposable();

        /// <summary>
        ///     Performs the navigation propagation.
        /// </summary>
        /// <param name="args">The navigation event arguments for the navigation in progress.</param>
        /// <returns>A value indicating whether the navigation has been completed.</returns>
        protected virtual async Task<bool> PerformNavigation(NavigatingEventArgs args)
        {
            // Every page is checked before any is popped, so a single refusal leaves the stack
            // untouched.
            if (args.Plan.Popping.Count > 0)
            {
                foreach (var page in args.Plan.Popping)
                {
                    var canPop = await CanPop(page).ConfigureAwait(false);
                    if (!canPop)
                    {
                        _logger.Debug($"Navigation cancelled due to disallowed popping of {page.Title} page");
                        return false;
                    }
                }
            }

            // If we're building this page for the first time, we need to create it
            if (args.Plan.DestinationPage == null)
            {
                // The page is created on the main thread before anything is popped, so a failure
                // here pops nothing. Pops then run first so the new page lands on the trimmed
                // stack.
                var newPage = await Device.InvokeOnMainThreadAsync(() => CreatePageForRoute(args.Request, args.Plan)).ConfigureAwait(false);

                await PopGoingBackPages(args).ConfigureAwait(false);
                await PushPage(newPage).ConfigureAwait(false);
            }
            else
            {
                await PopGoingBackPages(args).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        ///     Removes the going back pages.
        /// </summary>
        /// <param name="args">The navigation event arguments for the navigation in progress.</param>
        async Task PopGoingBackPages(NavigatingEventArgs args)
        {
            if (args.Plan.Popping.Count < 1)
            {
                return;
            }

            // Pops as many pages from the top as the plan lists. The listed instances are not
            // passed to PopPage; whatever PopPage returns is what gets deferred.
            for (var count = 0; count < args.Plan.Popping.Count; count++)
            {

                var toPop = await PopPage().ConfigureAwait(false);
                AfterPop(toPop);
            }
        }

        /// <summary>
        ///     Flushes all of the Pages that need to be hidden after navigation.
        /// </summary>
        /// <returns>The pages that need to be hidden.</returns>
        ImmutableList<Page> GetDeferredHides()
        {
            // Swap and return: each deferred page is hidden at most once per flush, and pages
            // deferred later wait for the next flush.
            var value = _deferredHides;
            _deferredHides = ImmutableList<Page>.Empty;

            return value;
        }

        /// <summary>
        ///     Hooks into the navigation process after navigation has been completed.
        /// </summary>
        /// <param name="request">The original URI</param>
        /// <remarks>This is where the pages popped during navigation are hidden.</remarks>
        protected virtual async Task AfterNavigated(NavigationRequest request)
        {
            // Every deferred page is hidden even when earlier ones fail, and errors are reported
            // only after the loop.
            var deferredErrors = new List<Exception>();

            foreach (var page in GetDeferredHides())
            {
                try
                {
                    await AfterHidden(page).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    deferredErrors.Add(e);
                }
            }

            switch (deferredErrors.Count)
            {
                case 0:
                    break;
                case 1:
                    // A single error is rethrown with its original stack trace, while several are
                    // wrapped in one AggregateException.
                    ExceptionDispatchInfo.Capture(deferredErrors[0]).Throw();
                    break;
                default:
                    throw new AggregateException(
                        $"Navigation to {request} had errors",
                        deferredErrors);
            }
        }

        void DeferHide(Page page)
        {
            // Null pages are ignored, and a page already queued is not added twice, so each is
            // hidden once per flush.
            if (page == null)
            {
                return;
            }

            if (!_deferredHides.Contains(page))
            {
                _deferredHides = _deferredHides.Add(page);
            }
        }

        /// <summary>
        ///     Hooks into the navigation process after popping page.
        /// </summary>
        /// <param name="page">The page just removed from the stack.</param>
        /// <remarks>This is where the popped page is queued to be hidden after navigation.</remarks>
        protected virtual void AfterPop(Page page)
        {
            // Overrides that skip this base call keep the page from being hidden after navigation.
            DeferHide(page);
        }

        Task RaiseNavigating(NavigatingEventArgs args) => Navigating.InvokeAsync(this, args);

        Task RaiseNavigated(NavigatedEventArgs args) => Navigated.InvokeAsync(this, args);

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event EventHandler<NavigatedEventArgs> Navigated;

        protected abstract Task ChangeRouteHost(NavigationRequest navigationRequest);

        protected abstract Task<bool> CanPop(Page page);

        protected abstract Task AfterHidden(Page page);

        protected abstract Page CreatePageForRoute(NavigationRequest request, NavigationPlan plan);

        public abstract IReadOnlyList<Page> GetNavigationStack();

        protected abstract Task<Page> PopPage();

        protected abstract Task PushPage(Page page);
    }
}
