using System.Collections.Generic;


namespace Galsanex.Auth
{
    /// <summary>
    /// An HTTP error response. Returned when data cannot be fetched / authentication fails.
    /// </summary>
    public class EmberCloudErrorResponse
    {
        /// <summary>
        /// An attempted error message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Information about model validation failures
        /// </summary>
        public Dictionary<string, string[]> ModelState { get; set; }
    }
}
