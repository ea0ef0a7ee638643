/*
 * Makes a new page of the given type through its parameterless constructor on every GetOrCreate
 * call, and attaches a PageNavigationBehavior to it before returning it.
 */
using System;
using Galsanex.Views.Behaviors;
using Xamarin.Forms;

namespace Galsanex
{
    public sealed class GalsanexRouteFactory : RouteFactory
    {
        private readonly Type _pageType;

        public GalsanexRouteFactory(Type pageType)
        {
            _pageType = pageType ?? throw new ArgumentNullException(nameof(pageType));
        }

        public override Element GetOrCreate()
        {
            var page = Activator.CreateInstance(_pageType) as Page;
            page.Behaviors.Add(new PageNavigationBehavior());

            return page;
        }
    }
}
