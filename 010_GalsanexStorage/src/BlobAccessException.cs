/*
 * Exception for a denied or failed blob access request, carrying the HTTP status code the service
 * returned.
 */
using System;
using System.Net;

namespace Galsanex.Storage
{
    public class BlobAccessException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public BlobAccessException(string message, HttpStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
