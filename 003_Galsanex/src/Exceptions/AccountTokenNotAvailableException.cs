using System;

namespace Galsanex.Exceptions
{
    /// <summary>
    /// Thrown when attempting to refresh the license token with Polaris, but the account token is not available
    /// </summary>
    public class AccountTokenNotAvailableException : Exception
    {
        /// <inheritdoc cref="AccountTokenNotAvailableException(string, Exception)"/>
        public AccountTokenNotAvailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
