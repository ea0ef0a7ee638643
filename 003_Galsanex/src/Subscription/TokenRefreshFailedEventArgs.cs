/*
 * Passes a token refresh failure to async event handlers as a message plus the exception behind
 * it; both are set once by the constructor and exposed read-only.
 */
using System;

namespace Galsanex.Subscription
{
    public class TokenRefreshFailedEventArgs : AsyncEventArgs
    {
        private readonly string _message;
        private readonly Exception _exception;

        public TokenRefreshFailedEventArgs(string message, Exception exception)
        {
            _message = message;
            _exception = exception;
        }

        public string Message => _message;
        public Exception Exception => _exception;
    }
}
