/*
 * Serializable exception with the three standard constructors, each passing its message and inner
 * exception straight to Exception.
 */
using System;

namespace Galsanex
{
	[Serializable]
	public class AlreadyExistsException : Exception
	{
		public AlreadyExistsException()
		{ }

		public AlreadyExistsException(string message)
			: base(message)
		{ }

		public AlreadyExistsException(string message, Exception innerException)
			: base(message, innerException)
		{ }
	}
}
