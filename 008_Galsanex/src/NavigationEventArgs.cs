/*
 * Event arguments for navigation. Navigated reports where navigation ended. Navigating carries the
 * request and plan, and lets handlers cancel when the navigation allows it.
 */
using System;

namespace Galsanex
{

    public class NavigatedEventArgs : AsyncEventArgs
    {
        public NavigatedEventArgs(Uri currentLocation)
        {
            this.CurrentLocation = currentLocation;
        }
        /// <summary>
        /// Rejects null or whitespace text, then accepts either a relative or an absolute location;
        /// the Uri overload does no such check.
        /// </summary>
        public NavigatedEventArgs(string currentLocation)
        {
            if (String.IsNullOrWhiteSpace(currentLocation))
                throw new ArgumentException("'currentLocation' cannot be null or whitespace.", "currentLocation");

            this.CurrentLocation = new Uri(currentLocation, UriKind.RelativeOrAbsolute);
        }
        public Uri CurrentLocation { get; }
    }

    public class NavigatingEventArgs : AsyncEventArgs
    {
        public NavigatingEventArgs(Uri currentLocation, NavigationRequest request, NavigationPlan plan, bool cancellable = true)
        {
            this.CurrentLocation = currentLocation;
            this.Request = request;
            this.Plan = plan;
            this.IsCancelable = cancellable;
        }
        public bool IsCanceled { get; private set; }
        public bool IsCancelable { get; }
        public Uri CurrentLocation { get; }
        public NavigationRequest Request { get; }
        public NavigationPlan Plan { get; }
        /// <summary>
        /// Has no effect on a non-cancelable navigation, and nothing resets IsCanceled once it has
        /// been set.
        /// </summary>
        public void Cancel()
        {
            if (this.IsCancelable)
                this.IsCanceled = true;
        }

    }
}
