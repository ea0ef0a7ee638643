/*
 * Server-facing licence operations. Most calls take the caller's AzureAdToken and return
 * assignments, devices, licence tokens or subscriptions. Refreshing a token instead goes by user
 * id and takes retry options. Public keys for licence tokens can be fetched and are also exposed
 * through CachedPublicKeys.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.Subscription
{
    public interface ILicenseTokenManager
    {
        PublicKeys CachedPublicKeys { get; }
        Task<IReadOnlyList<LicenseAssignment>> FetchLicenseAssignmentsAsync(AzureAdToken token);
        Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(AzureAdToken token, string licenseAssignmentId);
        Task<LicenseToken> AcquireLicenseTokenAsync(AzureAdToken token, CreateLicenseTokenRequest request);
        Task ActivateTrialSubscriptionAsync(AzureAdToken azureAdToken);

        Task<LicenseToken> RefreshLicenseTokenAsync(string userId, LicenseToken licenseToken,
            PollyRetryPolicyOptions options);

        Task DeactivateUserLicenseTokensAsync(AzureAdToken token, DeactivateLicenseRequest request);
        Task<PublicKeys> FetchLicenseTokenPublicKeys();
        Task<bool> IsOnline();
        Task<string> GetUnlicensedToken(AzureAdToken token);
        Task<IReadOnlyList<SubscriptionInformation>> FetchSubscriptionsByUserAccountAsync(AzureAdToken token);
    }
}
