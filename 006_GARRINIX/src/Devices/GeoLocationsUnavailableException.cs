/*
 * Exception type for when no position source can be provided, with the usual set of Exception
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace GARRINIX.Devices
{
    public class GeoLocationsUnavailableException : Exception
    {
        public GeoLocationsUnavailableException()
        {
        }

        /// <summary>
        /// Lets the runtime rebuild the exception from SerializationInfo.
        /// </summary>
        protected GeoLocationsUnavailableException(
            SerializationInfo info, 
            StreamingContext context) : base(info, context)
        {
        }

        public GeoLocationsUnavailableException(string message) : base(message)
        {
        }

        public GeoLocationsUnavailableException(string message, Exception innerException) 
            : base(message, innerException)
        {
        }
    }
}
