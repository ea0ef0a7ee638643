using System;

namespace DorneBex.DataSync.Exceptions
{
    /// <summary>
    /// Checking whether a user has a cloud account failed.
    /// </summary>
    public class CloudAccountCheckException : Exception
    {
        public CloudAccountCheckException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }
}
