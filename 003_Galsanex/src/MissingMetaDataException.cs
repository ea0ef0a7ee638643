/*
 * Exception that takes only a message, without the other constructors of AlreadyExistsException.
 */
using System;

namespace Galsanex
{
	public class MissingMetaDataException : Exception
	{
		public MissingMetaDataException(string message)
			: base(message)
		{ }
	}
}
