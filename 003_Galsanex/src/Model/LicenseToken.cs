/*
 * Token pair tied to one licence assignment, optionally stamped with a local time.
 */
using Newtonsoft.Json;

namespace Galsanex.Model;

public record LicenseToken(string AccessToken, string RefreshToken, string LicenseAssignmentId)
{
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public long? LocalUtcTime { get; init; }
};
