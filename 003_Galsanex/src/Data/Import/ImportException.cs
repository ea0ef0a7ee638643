/*
 * Exception type for failures during import; it adds no state and only passes the standard
 * message, inner-exception and serialization constructors on to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Galsanex.Data.Import
{
	public class ImportException : Exception
	{
		public ImportException()
		{ }

		public ImportException(SerializationInfo info, StreamingContext context) : base(info, context)
		{ }

		public ImportException(string? message) : base(message)
		{ }

		public ImportException(string? message, Exception? innerException) : base(message, innerException)
		{ }
	}
}
