/*
 * Serves the route table held in PageRoutes through IRouteProvider, passing the list, URI lookups
 * and message lookups straight to PageRoutes. It keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using Mvvm.Core;

namespace Galsanex
{
    public sealed class GalsanexRouteProvider : IRouteProvider
    {
        public IReadOnlyList<GalsanexRoute> GetRoutes()
        {
            return PageRoutes.AllRoutes;
        }

        public GalsanexRoute GetRoute(Uri routeUri)
        {
            return PageRoutes.FindRouteForUri(routeUri);
        }

        public GalsanexRoute GetRoute(ScreenChangeMessage screenChangeMessage)
        {
            return PageRoutes.FindRouteForMessage(screenChangeMessage);
        }
    }
}
