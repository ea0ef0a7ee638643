/*
 * An import exception subtype with no members of its own, so callers can catch it apart from other
 * ImportException cases.
 */
using GARRINIX.CoordinateSystems;
using System;
using System.Runtime.Serialization;

namespace Galsanex.Data.Import
{
    public class CoordinateSystemException: ImportException
    {
        public CoordinateSystemException()
        {
        }

        /// <summary>
        /// This is the serialization constructor, which passes the stored state to the base.
        /// </summary>
        protected CoordinateSystemException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public CoordinateSystemException(string message) : base(message)
        {
        }

        public CoordinateSystemException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
