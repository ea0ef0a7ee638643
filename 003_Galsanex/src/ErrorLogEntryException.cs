/*
 * Exception type whose three constructors pass their arguments straight to Exception; it adds no
 * members.
 */
using System;

namespace Galsanex
{
    public class ErrorLogEntryException : Exception
    {
        public ErrorLogEntryException() : base()
        {
        }
        public ErrorLogEntryException(string message) : base(message) { }
        public ErrorLogEntryException(string message, Exception innerException) : base(message, innerException) { }
    }
}
