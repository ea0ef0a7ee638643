/*
 * Immutable request carrying a license assignment ID plus the device's name, ID, platform and
 * type. The constructor copies each argument into a get-only property without validation.
 */
namespace Galsanex.Model;

public class CreateLicenseTokenRequest
{
    public CreateLicenseTokenRequest(string licenseAssignmentId, string deviceName, string deviceId, string platform, string deviceType)
    {
        LicenseAssignmentId = licenseAssignmentId;
        DeviceName = deviceName;
        DeviceId = deviceId;
        Platform = platform;
        DeviceType = deviceType;
    }
    public string DeviceId { get; }
    public string Platform { get; }
    public string DeviceName { get; }
    public string DeviceType { get; }
    public string LicenseAssignmentId { get; }
}
