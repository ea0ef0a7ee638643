using System;

namespace Galsanex.Exceptions
{
    /// <summary>
    /// Thrown when attempting to access the active user account (e.g., user email/token), but it is not available
    /// </summary>
    public class NoActiveUserException : Exception
    {
        /// <inheritdoc cref="NoActiveUserException(string)"/>
        public NoActiveUserException(string message)
            : base(message)
        {
        }
    }
}
