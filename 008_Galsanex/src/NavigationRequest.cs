/*
 * Wraps a requested navigation location as a relative or absolute Uri. The string constructor
 * rejects null, empty or whitespace text, while the Uri constructor takes its value unchecked.
 */
using System;

namespace Galsanex
{
    public class NavigationRequest
    {
        public NavigationRequest(string location)
        {
            if (string.IsNullOrWhiteSpace(location))
            {
                throw new ArgumentException($"'{nameof(location)}' cannot be null or whitespace.", nameof(location));
            }

            Location = new Uri(location, UriKind.RelativeOrAbsolute);
        }

        public NavigationRequest(Uri location)
        {
            Location = location;
        }

        public Uri Location { get; }

        internal GalsanexNavigator? Navigator { get; set; }

        internal NavigationCompletion? Completion { get; set; }

        public override string ToString()
        {
            return Location.ToString();
        }
    }
}
