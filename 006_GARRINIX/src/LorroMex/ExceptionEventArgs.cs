using System;

namespace LorroMex
{
    /// <summary>
    /// Carries an exception to the handlers of an error event.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
