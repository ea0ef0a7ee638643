/*
 * Request naming the device to deactivate, with an optional license assignment ID.
 */
using System;

namespace Galsanex.Model;

public class DeactivateLicenseRequest
{
    public string? LicenseAssignmentId { get; }
    public string DeviceId { get; }

    public DeactivateLicenseRequest(string deviceId, string? licenseAssignmentId = null)
    {
        // A null device ID throws InvalidOperationException, but a null assignment ID is accepted.
        if (deviceId == null)
        {
            throw new InvalidOperationException("Device Id can not be null");
        }

        DeviceId = deviceId;
        LicenseAssignmentId = licenseAssignmentId;
    }
}
