/*
 * Holds relative request paths for licensing, subscription, liveness and key-set calls; each is
 * only a path, and some carry a fixed query string, so callers must join them to a base address.
 */
namespace Galsanex.Services
{
    public static class LicensingAPIEndpoints
    {
        public const string CreateLicense = "/api/licensing/create-license";

        public const string RefreshLicense = "/api/licensing/refresh-license-limited";

        public const string ActivateTrial = "/api/Recurly/CreateRecurlySubscriptionWithTrial";

        public const string LicenseAssignments = "/api/licensing/license-assignments";

        /// <summary>
        /// Appends the id as-is after licenseAssignmentId=, so "abc" gives
        /// /api/licensing/devices?licenseAssignmentId=abc.
        /// </summary>
        public static string GetDevicesInLicense(string licenseAssignmentId)
        {
            return "/api/licensing/devices?licenseAssignmentId=" + licenseAssignmentId;
        }

        public const string DeactivateLicense = "/api/licensing/deactivate-license";

        public const string UnlicensedToken = "/api/licensing/unlicensed?application=galsanex";

        public const string Subscriptions = "/api/subscriptions";

        public const string Liveness = "/liveness";

        /// <summary>
        /// Appends the id as the last path segment, so "sub1" gives
        /// /api/LicenseAssignments/GetAssignedUsersInfo/sub1.
        /// </summary>
        public static string GetSubscriptionUsers(string subscriptionId)
        {
            return "/api/LicenseAssignments/GetAssignedUsersInfo/" + subscriptionId;
        }

        public const string Jwks = "/.well-known/jwks.json";
    }
}
