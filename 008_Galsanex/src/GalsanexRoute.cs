/*
 * Describes one navigable screen: its route name, the message, view model and page types, optional
 * builders for the message and the page, and the URIs that lead to it. The constructor turns each
 * route string into a Uri using one of three forms. Equality, hash code and ToString depend only
 * on RouteName, so two routes with the same name but different types compare equal. Static helpers
 * get a route name from a URI or from a ScreenChangeMessage, and build or join galsanex URIs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mvvm.Core;

namespace Galsanex
{
    public sealed class GalsanexRoute : IEquatable<GalsanexRoute>
    {
        public const String NavigationUriScheme = "galsanex";

        private const Char UriSegmentSeparator = '/';

        private const String AbsoluteRoutePrefix = "//";

        public GalsanexRoute(String routeName, Type messageType, Type viewModelType, Type pageType,
            Func<Uri, ScreenChangeMessage> messageBuilder, Func<Xamarin.Forms.Page> pageBuilder, params String[] routes)
        {
            if (String.IsNullOrWhiteSpace(routeName) == true)
            {
                throw new ArgumentException("'routeName' cannot be null or whitespace.", "routeName");
            }

            this.PageType = pageType ?? throw new ArgumentNullException("pageType");
            this.MessageType = messageType ?? throw new ArgumentNullException("messageType");
            this.ViewModelType = viewModelType ?? throw new ArgumentNullException("viewModelType");
            this.MessageBuilder = messageBuilder;
            this.PageBuilder = pageBuilder;
            this.RouteName = routeName;

            var convertedRoutes = new List<Uri>(routes.Count());
            foreach (var route in routes)
            {
                // This check is case-sensitive and culture-aware, unlike the ordinal,
                // case-insensitive check for the "//" prefix below.
                if (route.StartsWith(NavigationUriScheme) == true)
                {
                    convertedRoutes.Add(new Uri(route));
                }
                else
                {
                    if (route.StartsWith(AbsoluteRoutePrefix, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        convertedRoutes.Add(CreateAbsoluteUri(route));
                    }
                    else
                    {
                        convertedRoutes.Add(new Uri(route.Trim('/'), UriKind.Relative));
                    }
                }
            }

            this.Routes = convertedRoutes;
        }

        public IReadOnlyList<Uri> Routes { get; }

        public Type PageType { get; }

        public Type MessageType { get; }

        public Func<Uri, ScreenChangeMessage> MessageBuilder { get; }

        public Func<Xamarin.Forms.Page> PageBuilder { get; }

        public String RouteName { get; }

        public Type ViewModelType { get; }

        #region IEquatable<GalsanexRoute>

        public Boolean Equals(GalsanexRoute other)
        {
            if (ReferenceEquals(null, other) == true)
            {
                return false;
            }

            if (ReferenceEquals(this, other) == true)
            {
                return true;
            }

            // Route names are compared ordinally. The types and the URIs play no part in equality.
            return Object.Equals(this.RouteName, other.RouteName);
        }

        #endregion

        public Boolean IsRouteHost()
        {
            if (this.Routes.Count > 1)
            {
                return false;
            }

            var uri = this.Routes.FirstOrDefault();
            if (uri == null)
            {
                return false;
            }

            return uri.IsAbsoluteUri == true && String.IsNullOrEmpty(uri.Host) == false && String.IsNullOrEmpty(uri.PathAndQuery.Trim('/'));
        }

        #region Object Overrides

        public override Boolean Equals(Object obj)
        {
            if (ReferenceEquals(this, obj) == true)
            {
                return true;
            }

            return this.Equals(obj as GalsanexRoute);
        }

        public override Int32 GetHashCode()
        {
            // Gives 0 when RouteName is null, matching Equals, which treats two null names as
            // equal.
            return (this.RouteName?.GetHashCode()).GetValueOrDefault();
        }

        #endregion

        #region Static Equality Methods

        /// <summary>
        /// Object.Equals handles null operands first and then calls the overridden Equals above.
        /// </summary>
        public static Boolean operator ==(GalsanexRoute left, GalsanexRoute right)
        {
            return Object.Equals(left, right);
        }

        public static Boolean operator !=(GalsanexRoute left, GalsanexRoute right)
        {
            return (Object.Equals(left, right) == false);
        }

        #endregion

        public override String ToString()
        {
            return this.RouteName;
        }

        public static String GetRouteName(Uri routeUri)
        {
            if (routeUri == null)
            {
                throw new ArgumentNullException("The route cannot be null", "routeUri");
            }

            if (routeUri.IsAbsoluteUri == true)
            {
                var routeName = routeUri.Segments.Reverse().FirstOrDefault(s => String.IsNullOrEmpty(s.Trim('/')) == false);
                if (routeName != null)
                {
                    return routeName.Trim('/');
                }

                return routeUri.Host;
            }

            return (routeUri.OriginalString.Trim('/'));
        }

        /// <summary>
        /// Messages that implement IRoutableScreenRequest name their own route. Any other message
        /// is looked up through RouteHelper by its runtime type.
        /// </summary>
        public static String GetRouteName(ScreenChangeMessage screenChangeMessage)
        {
            var routableScreenRequest = screenChangeMessage as IRoutableScreenRequest;
            return routableScreenRequest == null ? RouteHelper.GetRouteName(screenChangeMessage.GetType()) : routableScreenRequest.RouteName;
        }

        public static Uri CreateAbsoluteUri(String uri, String queryParameters = null)
        {
            if (String.IsNullOrWhiteSpace(queryParameters) == false)
            {
                return (new Uri((NavigationUriScheme + "://" + uri.Trim('/')) + '?' + queryParameters));
            }

            return (new Uri(NavigationUriScheme + "://" + uri.Trim('/')));
        }

        public static Uri CombineUris(Uri absolute, Uri relative)
        {
            return new Uri($"{absolute.OriginalString.Trim('/')}{UriSegmentSeparator}{relative.OriginalString.Trim('/')}");
        }

    }
}
