/*
 * Works out how a navigation request maps onto the page stack: which URI to go to, which pages to
 * pop, and which existing page, if any, becomes the destination. Both Create overloads pass their
 * locations through NormalizeLocation first, so any absolute URI ends up with the galsanex scheme.
 * The stack is read with its last item as the top page, and popped pages are listed top first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Galsanex
{
    public class NavigationPlan
    {
        private const char UriSegmentSeparator = '/';

        private NavigationPlan(Uri destination, Page? destinationPage = null, IReadOnlyList<Page>? popping = null)
        {
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
            DestinationPage = destinationPage;
            Popping = popping ?? Array.Empty<Page>();
        }

        /// <summary>
        /// Gets the stack of <see cref="Page"/>s that will be popped.
        /// </summary>
        public IReadOnlyList<Page> Popping { get; }

        /// <summary>
        /// Gets the destination <see cref="Uri"/>.
        /// </summary>
        public Uri Destination { get; }

        /// <summary>
        /// Gets the destination <see cref="Page"/>.
        /// </summary>
        public Page? DestinationPage { get; }

        /// <summary>
        /// A null current location stays null, which the Uri overload treats as the first
        /// navigation.
        /// </summary>
        public static NavigationPlan Create(string? currentLocation, string requestedLocation, IReadOnlyList<Page> navigationStack)
        {
            return Create(
                currentLocation is null ? null : NormalizeLocation(currentLocation),
                NormalizeLocation(requestedLocation),
                navigationStack);
        }

        public static NavigationPlan Create(Uri? currentLocation, Uri requestedLocation, IReadOnlyList<Page> navigationStack)
        {
            if (requestedLocation is null) throw new ArgumentNullException(nameof(requestedLocation));

            var current = currentLocation is null ? null : NormalizeLocation(currentLocation);
            var location = NormalizeLocation(requestedLocation);

            // With no current location nothing is popped, and the first page of the stack, if any,
            // becomes the destination page.
            if (currentLocation is null)
            {
                if (!location.IsAbsoluteUri)
                {
                    location = GalsanexRoute.CreateAbsoluteUri(location.OriginalString);
                }

                return new NavigationPlan(location, navigationStack.FirstOrDefault());
            }

            Uri destLoc;

            if (location.IsAbsoluteUri)
            {
                // Just set our destination to the absolute uri
                destLoc = location;
            }
            else
            {
                // Figure out the relative path
                // .. == back one page
                destLoc = new Uri($"{current!.OriginalString.Trim(UriSegmentSeparator)}{UriSegmentSeparator}{location.OriginalString.TrimStart(UriSegmentSeparator)}");

                if (location.OriginalString.Contains(".."))
                {
                    destLoc = new Uri(destLoc.AbsoluteUri.Trim(UriSegmentSeparator));
                }
            }

            var popCount = 0;
            Page? destPage = null;

            // Pages are only popped or reused within the same host, compared case-insensitively; a
            // different host yields no pops and no destination page.
            if (destLoc.Host.Equals(current!.Host, StringComparison.InvariantCultureIgnoreCase))
            {
                // Navigating to the current location reuses the top page and pops nothing.
                if (current.Equals(destLoc))
                {
                    destPage = navigationStack.LastOrDefault();
                }
                else
                {
                    // Segments come from PathAndQuery, so the query stays attached to the last
                    // segment, and a change of query alone makes that segment differ.
                    var currentSegments = current.PathAndQuery.Trim(UriSegmentSeparator).Split(UriSegmentSeparator, StringSplitOptions.RemoveEmptyEntries);
                    var destSegments = destLoc.PathAndQuery.Trim(UriSegmentSeparator).Split(UriSegmentSeparator, StringSplitOptions.RemoveEmptyEntries);
                    var matchingSegmentCount = currentSegments.Zip(destSegments, (c, t) => (c, t)).TakeWhile(tuple => string.Equals(tuple.c, tuple.t)).Count();

                    // Every current segment after the shared prefix is popped. For current /a/b/c
                    // and destination /a/x, one segment matches, so two pages are popped.
                    popCount = Math.Max(0, currentSegments.Length - matchingSegmentCount);

                    if (popCount > 0)
                    {
                        var popToRoot = destSegments.Length == 0;
                        // A destination page is only picked when the destination is the root or
                        // exactly the shared prefix. For current /a/b/c and destination /a,
                        // popCount is 2 and the page third from the top is chosen; for /a/x no
                        // page is chosen and DestinationPage stays null.
                        var popToDest = matchingSegmentCount > 0 && !(destSegments.Length > matchingSegmentCount);

                        if (popToRoot)
                        {
                            destPage = navigationStack.FirstOrDefault();
                        }
                        else if (popToDest)
                        {
                            destPage = navigationStack.Reverse().Skip(popCount).FirstOrDefault();
                        }
                    }
                }
            }

            // Popping holds the popCount topmost pages, top first, or is empty when nothing is
            // popped.
            return new NavigationPlan(destLoc, destPage, popCount < 1 ? null : navigationStack.Reverse().Take(popCount).ToList());
        }

        public override string ToString()
        {
            return $"Destination={Destination};PopCount={Popping.Count}";
        }

        /// <summary>
        /// For an absolute URI this returns its query including the leading '?', or an empty string
        /// if there is none; a relative URI gives null.
        /// </summary>
        public static string? GetQueryParameters(Uri uri)
        {
            if (uri.IsAbsoluteUri)
            {
                return uri.Query;
            }

            return null;
        }

        /// <summary>
        /// A null location is passed on unchecked, so the Uri constructor throws
        /// ArgumentNullException.
        /// </summary>
        public static Uri NormalizeLocation(string? location)
        {
            var uri = new Uri(location!, UriKind.RelativeOrAbsolute);

            return NormalizeLocation(uri);
        }

        public static Uri NormalizeLocation(Uri location)
        {
            if (location.IsAbsoluteUri)
            {
                // The galsanex scheme is kept as is; any other absolute scheme is dropped and host
                // plus path and query are passed on, losing port and user info.
                if (location.Scheme.Equals("galsanex", StringComparison.InvariantCultureIgnoreCase))
                {
                    return location;
                }

                return GalsanexRoute.CreateAbsoluteUri($"{location.Host}{location.PathAndQuery}");
            }
            else if (location.OriginalString.StartsWith("//"))
            {
                return GalsanexRoute.CreateAbsoluteUri(location.OriginalString);
            }

            // Other relative locations are returned untouched, and Create later resolves them
            // against the current location.
            return location;
        }
    }
}
