/*
 * Tracks one screen change through three stages, each exposed as a task that callers can await:
 * appearing, appeared and disappeared. StartOnAppearing applies query parameters to the message
 * and starts the message's OnAppearing work in the background. CompleteOnAppeared is signalled
 * from outside, and CompleteOnDisappeared runs OnDisappeared at most once. All sources run
 * continuations asynchronously, so awaiting code never runs inline on the thread that completes
 * the stage.
 */
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Mvvm;
using Mvvm.Core;

namespace Galsanex
{
    public sealed class NavigationCompletion
    {
        /// <summary>
        /// Created only by StartOnAppearing and only when the message implements
        /// IViewNavigationControl; it stays null otherwise.
        /// </summary>
        private TaskCompletionSource<bool> _onAppearingCompletionSource;
        private readonly TaskCompletionSource<bool> _onDisappearedCompletionSource
            = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        private readonly TaskCompletionSource<bool> _onAppeared
            = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public NavigationCompletion(Uri routeUri, GalsanexRoute route, ScreenChangeMessage message)
        {
            Message = message ?? throw new ArgumentNullException(nameof(message));
            RouteUri = routeUri ?? throw new ArgumentNullException(nameof(routeUri));
            Route = route ?? throw new ArgumentNullException(nameof(route));
        }

        public Task WaitForOnDisappeared()
        {
            return _onDisappearedCompletionSource.Task;
        }

        public Task WaitForOnAppearing()
        {
            // Gives an already finished task when appearing was never started or the message has
            // no navigation control, so callers can always await it.
            return _onAppearingCompletionSource?.Task ?? Task.CompletedTask;
        }

        public Task WaitForOnAppeared()
        {
            return _onAppeared.Task;
        }

        public Uri RouteUri { get; }
        public GalsanexRoute Route { get; }
        public ScreenChangeMessage Message { get; }

        internal void StartOnAppearing(IViewNavigation viewNavigation)
        {
            // IsAbsoluteUri is tested first because reading Query on a relative Uri throws.
            if (RouteUri.IsAbsoluteUri && !string.IsNullOrEmpty(RouteUri.Query) )
            {
                (Message as Xamarin.Forms.IQueryAttributable)?.ApplyQueryAttributes(ParseQueryString(RouteUri.Query));
            }
            var viewNavigationControl = Message as IViewNavigationControl;
            if (viewNavigationControl != null)
            {
                _onAppearingCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Runs on the thread pool and is not awaited, so StartOnAppearing returns before
                // OnAppearing has finished; callers wait through WaitForOnAppearing.
                Task.Run(async () =>
                {
                    try
                    {
                        await viewNavigationControl.OnAppearing(viewNavigation, Message.GetViewModel(), Message.IsReshow).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        // The exception is set first, so the TrySetResult in finally has no effect
                        // and waiters see the failure.
                        _onAppearingCompletionSource.TrySetException(e);
                    }
                    finally
                    {
                        _onAppearingCompletionSource.TrySetResult(true);
                    }
                }).SafeFireAndForget( );
            }
        }

        internal async Task CompleteOnDisappeared(IViewNavigation viewNavigation)
        {
            // Makes repeat calls return at once instead of running OnDisappeared again.
            if (_onDisappearedCompletionSource.Task.IsCompleted)
            {
                return;
            }

            var viewNavigationControl = Message as IViewNavigationControl;
            if (viewNavigationControl != null)
            {
                try
                {
                    await viewNavigationControl.OnDisappeared(viewNavigation).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _onDisappearedCompletionSource.TrySetException(e);
                }
                finally
                {
                    _onDisappearedCompletionSource.TrySetResult(true);
                }
            }
            else
            {
                _onDisappearedCompletionSource.TrySetResult(true);
            }
        }

        public override string ToString()
        {
            return RouteUri.OriginalString + ":" + Route.RouteName;
        }

        /// <summary>
        /// Splits the query on '&amp;' and '=' with no URL decoding. Only exact key=value pairs are
        /// kept, and a repeated key keeps its last value: "?a=1&amp;b&amp;c=2=3&amp;a=4" gives only
        /// a="4".
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> ParseQueryString(string query)
        {
            // Remove the leading '?'
            if (query.StartsWith("?", StringComparison.Ordinal))
            {
                query = query.Substring(1);
            }

            // Split the string into key-value pairs
            var queryParams = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var param in query.Split('&'))
            {
                var pair = param.Split('=');
                if (pair.Length == 2)
                {
                    queryParams[pair[0]] = pair[1];
                }
            }

            return queryParams;
        }

        /// <summary>
        /// Completed by outside code; because both paths use TrySet, only the first call counts and
        /// later ones are ignored.
        /// </summary>
        public void CompleteOnAppeared(Exception error = null)
        {
            if (error != null)
            {
                _onAppeared.TrySetException(error);
            }
            else
            {
                _onAppeared.TrySetResult(true);
            }
        }
    }
}
