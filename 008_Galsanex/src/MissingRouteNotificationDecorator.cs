using Mvvm.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using LorroMex.Logging;
using Microsoft.AppCenter.Analytics;
using Mvvm.Core.Notification;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Galsanex
{
    /// <inheritdoc />
    public sealed class MissingRouteNotificationDecorator : IViewNavigation
    {
        private readonly IViewNavigation _navigation;
        private readonly ILogger _logger;

        /// <summary>
        ///     Create a new <see cref="MissingRouteNotificationDecorator"/>.
        /// </summary>
        /// <param name="navigation">The <see cref="IViewNavigation"/> to service navigation requests.</param>
        /// <param name="logger">The <see cref="ILogger"/> to record exceptions</param>
        public MissingRouteNotificationDecorator(IViewNavigation navigation, ILogger logger)
        {
            // Navigation and ScreenChanged subscriptions pass straight through to the wrapped
            // navigation.
            _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Always invokes <see cref="_navigation" />.<see cref="_navigation.NavigateBackCommand"/>
        /// </summary>
        public ICommand NavigateBackCommand => _navigation.NavigateBackCommand;

        public bool CanNavigateBack() => _navigation.CanNavigateBack();

        /// <summary>
        /// Always returns <see cref="_navigation" />.<see cref="_navigation.CurrentScreen"/>
        /// </summary>
        public ScreenChangeMessage CurrentScreen => _navigation.CurrentScreen;

        /// <summary>
        /// Always returns <see cref="_navigation" />.<see cref="_navigation.Stack"/>
        /// </summary>
        public IReadOnlyList<ScreenChangeMessage> Stack => _navigation.Stack;

        /// <summary>
        /// Always returns <see cref="_navigation" />.<see cref="_navigation.IsNavigatingHome"/>
        /// </summary>
        public bool IsNavigatingHome => _navigation.IsNavigatingHome;

        /// <summary>
        ///     Instructs the <see cref="IViewNavigation"/> to show a screen and any parent screens based upon the <paramref name="request"/>.
        /// </summary>
        public async Task ShowView(ScreenRequest request)
        {
            try
            {
                await GetOffUIThread(() => _navigation.ShowView(request)).ConfigureAwait(false);
            }
            catch (MissingRouteException mre)
            {
                // A missing route is tracked in analytics and logged, and then shown to the user
                // as a notice; it is not rethrown.
                Analytics.TrackEvent("Missing Page", new Dictionary<string, string>() {{"Route", mre.Route}});
                _logger.Error($"The page for route {mre.Route} was not found.", mre);
                switch (mre.Route)
                {
                    // This route gets its own message; every other missing route gets the generic
                    // one.
                    case "FormConditionEditor":
                        await UserNotification.ShowError(
                            $"Creating and editing conditional logic is not yet available on {DeviceInfo.Platform}.\n\nUse Galsanex Windows for this feature",
                            "Not available on mobile version");
                        break;
                    default:
                        await UserNotification.ShowError(
                            "This screen is not yet supported in the mobile app. Use Galsanex Windows for this feature.\n\nSend feedback to support@fieldapp.example",
                            "Feature Not Supported");
                        break;
                }
            }
            catch (Exception e)
            {
                // Any other failure is logged with the message type and then rethrown to the
                // caller.
                _logger.Error($"Navigation to the page with message {request.Message.GetType().Name} failed", e);
                throw;
            }
        }

        /// <summary>
        ///     Instructs the <see cref="IViewNavigation"/> to hide a view.
        /// </summary>
        public Task HideView(ScreenRequest request)
        {
            return GetOffUIThread(() => _navigation.HideView(request));
        }
        
        /// <inheritdoc />
        public event EventHandler ScreenChanged
        {
            add => _navigation.ScreenChanged += value;
            remove => _navigation.ScreenChanged -= value;
        }
        
        /// <inheritdoc />
        public Task<bool> NavigateHome()
        {
            return GetOffUIThread(() => _navigation.NavigateHome());
        }

        /// <remarks>
        /// Forcing this onto the UI thread if it isn't on it can create deadlocks when awaited
        /// even though it can complete faster
        /// </remarks>
        private static Task GetOffUIThread(Func<Task> action)
        {
            // When the caller is already off the UI thread, the action runs inline. When it is on
            // the UI thread, the action is moved to the thread pool so awaiting it cannot
            // deadlock.
            return Device.IsInvokeRequired ? action() : Task.Run(action);
        }
        
        /// <remarks>
        /// Forcing this onto the UI thread if it isn't on it can create deadlocks when awaited
        /// even though it can complete faster
        /// </remarks>
        private static Task<T> GetOffUIThread<T>(Func<Task<T>> action)
        {
            return Device.IsInvokeRequired ? action() : Task.Run(action);
        }
    }
}
