/*
 * Read-only settings an application supplies to the licensing client: the API address, Azure AD
 * B2C sign-in values, timing values for retries, token refresh and breaking after exceptions, the
 * licensed products, and feature switches.
 */
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Model.Interfaces
{
    /// <summary>
    /// Where and how an application reaches the licensing service, and which products it licenses.
    /// </summary>
    public interface ILicensingSettings
    {
        string LicensingApiUrl { get; }

        string AzureAdB2CApplicationClientId { get; }
        string AzureAdB2CAuthoritySignin { get; }
        string AzureAdB2CUserFlow { get; }
        string[] AzureAdB2CScopes { get; }
        string AzureAdB2CRedirectUri { get; }

        /// <summary>
        /// The unit of each timing value is in its name: milliseconds, minutes or seconds.
        /// </summary>
        int DefaultRetryPolicyNumberOfTries { get; }
        int DefaultRetryPolicyRetryMultipleInMilliseconds { get; }
        int TokenAutoRefreshWindowMaxInMinutes { get; }
        int DefaultExceptionsAllowedBeforeBreaking { get; }
        int DefaultDurationOfBreakInSecond { get; }

        TargetProduct PrimaryProduct { get; }
        TargetProduct[] SecondaryProducts { get; }

        bool AllowTrialActivation { get; }
        bool SupportsPerpetualLicenses { get; }
        bool AutoSelectBestLicense { get; }
    }
}
