/*
 * Extends NavigationRequest with the ScreenRequest and GalsanexRoute for the target; the two
 * constructors differ only in passing the location to the base as a string or as a Uri.
 */
using System;
using Mvvm.Core;
using Galsanex;

namespace Galsanex
{
    public class ScreenNavigationRequest : NavigationRequest
    {
        public ScreenNavigationRequest(string location, ScreenRequest screenRequest, GalsanexRoute route) : base(location)
        {
            ScreenRequest = screenRequest;
            Route = route;
        }

        public ScreenNavigationRequest(Uri location, ScreenRequest screenRequest, GalsanexRoute route) : base(location)
        {
            ScreenRequest = screenRequest;
            Route = route;
        }

        public ScreenRequest ScreenRequest { get; }

        public GalsanexRoute Route { get; }
    }
}
