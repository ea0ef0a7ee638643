/*
 * Exception type whose three constructors pass their arguments straight to Exception; it adds no
 * members.
 */
using System;

namespace Galsanex
{
    public class FatalLogEntryException : Exception
    {
        public FatalLogEntryException() : base()
        {
        }
        public FatalLogEntryException(string message) : base(message) { }
        public FatalLogEntryException(string message, Exception innerException) : base(message, innerException) { }
    }
}
