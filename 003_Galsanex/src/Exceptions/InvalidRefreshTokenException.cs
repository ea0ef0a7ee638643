using System;

namespace Galsanex.Exceptions
{
    /// <summary>
    /// Thrown if the refresh token is invalid (including expired)
    /// </summary>
    public class InvalidRefreshTokenException : InvalidOperationException
    {
        /// <inheritdoc cref="InvalidRefreshTokenException(string)"/>
        public InvalidRefreshTokenException(string message)
            : base(message)
        {

        }
    }
}
