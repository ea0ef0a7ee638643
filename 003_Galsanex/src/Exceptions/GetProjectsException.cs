using System;

namespace Galsanex.Exceptions
{
    /// <summary>
    /// The list of cloud projects could not be fetched.
    /// </summary>
    public class GetProjectsException : Exception
    {
        public GetProjectsException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }
}
