using System;

namespace DorneBex.Licensing.Exceptions
{
    /// <summary>
    /// No authorization token could be had: either no user is signed in, or getting the token
    /// failed (possibly only for now, see <see cref="IsTransient"/>).
    /// </summary>
    public class AuthorizationTokenNotAvailableException : Exception
    {
        public AuthorizationTokenNotAvailableException(bool userNotLoggedIn, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            UserNotLoggedIn = userNotLoggedIn;
        }

        public bool UserNotLoggedIn { get; }

        public bool IsTransient { get; init; }
    }
}
