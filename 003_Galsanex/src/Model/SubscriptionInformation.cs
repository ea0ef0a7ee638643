/*
 * Holds a subscription's id, plan name, owner email and display name, and expiry time.
 */
using System;
using System.Security.Claims;

namespace Galsanex.Model
{
    public record SubscriptionInformation(string SubscriptionId,
        string? SubscriptionPlanName,
        string? OwnerEmail,
        string OwnerDisplayName,
        DateTime ExpiresAt)
    {
    }
}
