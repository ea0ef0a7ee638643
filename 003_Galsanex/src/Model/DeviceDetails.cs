/*
 * Immutable record of a device linked to a user account: platform, type, and when its refresh
 * token was last used.
 */
using System;

namespace Galsanex.Model;

public class DeviceDetails
{
    public string Id { get; }
    public string Name { get; }
    public string Platform { get; }
    public string Type { get; }
    public string UserAccountId { get; }
    public DateTime RefreshTokenLastUsed { get; }

    /// <summary>
    /// The second argument is the user account ID and the third is the name, unlike the property
    /// order.
    /// </summary>
    public DeviceDetails(string id, string userAccountId, string name, string platform, string type, DateTime refreshTokenLastUsed)
    {
        Id = id;
        Name = name;
        Platform = platform;
        Type = type;
        UserAccountId = userAccountId;
        RefreshTokenLastUsed = refreshTokenLastUsed;
    }
}
