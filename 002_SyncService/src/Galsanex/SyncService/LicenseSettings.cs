/*
 * Supplies licensing configuration for the Galsanex product through ILicensingSettings. Endpoint
 * and sign-in values are settable properties with defaults, while the retry, token-refresh and
 * break figures and the product choices are fixed getters.
 */
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.WebApi.Shared.Models.Enums;

namespace Galsanex.SyncService;
public class LicenseSettings : ILicensingSettings
{
    public string LicensingApiUrl { get; set; } = "https://dev.licensing.example/";
    /// <summary>
    /// These getters have no setter, so callers cannot change the returned constants; changing them
    /// means editing this code.
    /// </summary>
    public int DefaultRetryPolicyNumberOfTries
    {
        get => 3;
    }
    public int DefaultRetryPolicyRetryMultipleInMilliseconds
    {
        get => 2000;
    }
    public int TokenAutoRefreshWindowMaxInMinutes
    {
        get => 15;
    }
    public int DefaultExceptionsAllowedBeforeBreaking
    {
        get => 3;
    }
    public int DefaultDurationOfBreakInSecond
    {
        get => 20;
    }

    public TargetProduct PrimaryProduct
    {
        get => TargetProduct.Galsanex;
    }
    public TargetProduct[] SecondaryProducts
    {
        // The empty array means no secondary products go along with the primary one.
        get => [];
    }

    public string AzureAdB2CApplicationClientId { get; set; } = "YOUR_CLIENT_ID";
    public string AzureAdB2CAuthoritySignin { get; set; } = "https://licensingb2c.example/tfp/licensingb2c.example/B2C_1_SUSI";
    public string AzureAdB2CUserFlow { get; set; } = "B2C_1_SUSI";

    public string[] AzureAdB2CScopes { get; set; } = ["https://licensingb2c.example/api/licensing.create"];
    public string AzureAdB2CRedirectUri { get; set; } = "msalYOUR_CLIENT_ID://auth";
    /// <summary>
    /// Like the getters above, these expression-bodied flags cannot be assigned, unlike the
    /// settable sign-in properties.
    /// </summary>
    public string ApplicationName => "Galsanex";

    public bool AllowTrialActivation => true;
    public bool SupportsPerpetualLicenses => false;
    public bool AutoSelectBestLicense => true;
}
