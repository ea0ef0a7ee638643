using System;

namespace Galsanex.Exceptions
{
    /// <summary>
    /// Thrown when an action taken is not valid for a subscription
    /// </summary>
    public class InvalidSubscriptionException : InvalidOperationException
    {
        /// <inheritdoc cref="InvalidSubscriptionException(string)"/>
        public InvalidSubscriptionException(string message)
            : base(message)
        {

        }
    }
}
