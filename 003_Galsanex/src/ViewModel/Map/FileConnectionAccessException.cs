using System;

namespace Galsanex.ViewModel.Map
{
    /// <summary>
    /// Exception thrown on attempts to connect to a file-based connection.
    /// </summary>
    public class FileConnectionAccessException : Exception
    {
        /// <inheritdoc/>
        public FileConnectionAccessException(string message) : base(message)
        {
        }

        /// <inheritdoc/>
        public FileConnectionAccessException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
