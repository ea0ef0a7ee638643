using System;
using System.Collections.Generic;
using Galsanex;

namespace Mvvm.Core
{
    /// <summary>
    /// Looks up the route that shows a screen, by its uri or by the screen message that asks for it.
    /// </summary>
    public interface IRouteProvider
    {
        IReadOnlyList<GalsanexRoute> GetRoutes();

        GalsanexRoute GetRoute(Uri routeUri);

        GalsanexRoute GetRoute(ScreenChangeMessage screenChangeMessage);
    }
}
