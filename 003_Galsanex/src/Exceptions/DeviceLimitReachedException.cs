using System;

namespace Galsanex.Exceptions
{
    /// <summary>
    /// Indiciates an error where the user has attempted to create a new license token and they have reached their maximum devices
    /// </summary>
    public class DeviceLimitReachedException : InvalidOperationException
    {
        /// <summary>
        /// The license assignment id for the conflict
        /// </summary>
        public string LicenseAssignmentId { get; }

        /// <inheritdoc cref="DeviceLimitReachedException(string, string)"/>
        public DeviceLimitReachedException(string message, string licenseAssignmentId)
            : base(message)
        {
            // Records which assignment hit the device limit, so the caller can act on that
            // assignment without parsing the message.
            LicenseAssignmentId = licenseAssignmentId;
        }
    }
}
