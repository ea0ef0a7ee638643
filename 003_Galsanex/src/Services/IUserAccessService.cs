/*
 * Exposes the current UserAccessLevel, signals changes through UserAccessUpdated, and shows a
 * notice comparing the current level with a required level for a named feature.
 */
using System;
using System.Threading.Tasks;

namespace Galsanex.Services;

public interface IUserAccessService
{
    UserAccessLevel UserAccessLevel { get; }

    event EventHandler UserAccessUpdated;

    Task ShowUserAccessNotification(UserAccessLevel currentUserAccess, UserAccessLevel requiredAccess, string featureName);
}

/// <summary>
/// Free is 0, Lite 1 and Premium 2, so higher access has a larger value.
/// </summary>
public enum UserAccessLevel
{
    Free,
    Lite,
    Premium
}
