using System;
using System.Net;

namespace DorneBex.DataSync.Exceptions
{
    /// <summary>
    /// The cloud refused to create a project; <see cref="StatusCode"/> is its answer (Conflict when
    /// a project with that id exists already).
    /// </summary>
    public class CreateCloudProjectException : Exception
    {
        public CreateCloudProjectException(HttpStatusCode? statusCode, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode? StatusCode { get; }
    }
}
