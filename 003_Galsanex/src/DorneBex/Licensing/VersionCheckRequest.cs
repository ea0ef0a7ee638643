using DorneBex.Core;

namespace DorneBex.Licensing
{
    /// <summary>
    /// Body of the cloud version check: the client version and platform, and the user and
    /// subscription when known.
    /// </summary>
    public record VersionCheckRequest(string Version, PlatformType PlatformType, string? UserAccountId, string? SubscriptionId);
}
