/*
 * Exception that carries the navigation route that could not be resolved, with constructors
 * matching the standard Exception ones plus the route.
 */
using System;
using System.Runtime.Serialization;

namespace Galsanex
{
    public class MissingRouteException : Exception
    {
        public MissingRouteException(string route)
        {
            Route = route;
        }

        /// <summary>
        /// The route comes from the caller, not from the serialized data in info.
        /// </summary>
        protected MissingRouteException(SerializationInfo info, StreamingContext context, string route)
            : base(info, context)
        {
            Route = route;
        }

        public MissingRouteException(string message, string route)
            : base(message)
        {
            Route = route;
        }

        public MissingRouteException(string message, Exception innerException, string route)
            : base(message, innerException)
        {
            Route = route;
        }

        public string Route { get; }
    }
}
