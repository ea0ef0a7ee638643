/*
 * Gets backend authorization tokens for the Slipnet3 product through the base
 * AuthorizationTokenProvider, and turns licensing-side token failures into the data-sync
 * AuthorizationTokenNotAvailableException. GetLicensedToken maps optional ResilienceOptions onto
 * PollyRetryPolicyOptions before delegating, while GetUnlicensedToken delegates directly. The
 * backend address is read once from app settings at construction. MarkLicenseTokenAsStale reaches
 * the license assignment manager held by the same account manager.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Abstractions.Services.Cloud;
using DorneBex.DataSync.Exceptions;
using DorneBex.Licensing.Exceptions; using Galsanex.Exceptions;
using DorneBex.Licensing.Services;
using DorneBex.Licensing.Services.Interfaces;
using Galsanex.Subscription;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.Services;

// A more specific authorization token provider for the Galsanex backend.
public class GalsanexBackendAuthorizationTokenProvider : AuthorizationTokenProvider, IAuthorizationTokenProvider
{
    private readonly IAccountManager _accountManager;

    public GalsanexBackendAuthorizationTokenProvider(
        IAccountManager accountManager,
        IAuthenticationService authenticationService,
        ILicenseManagerService licenseManagerService,
        IAppSettings appSettings,
        ILoggerFactory loggerFactory
    ) : base(accountManager, authenticationService, licenseManagerService, loggerFactory, TargetProduct.Slipnet3)
    {
        _accountManager = accountManager;
        BackendUri = appSettings.GetServerUri();
    }

    public Uri BackendUri { get; }

    /// <summary>
    /// With options null, every retry setting falls back to 0 through the ?? operators, so the base
    /// call always gets a policy object, never null. Licensing-side unavailability is re-thrown
    /// with its UserNotLoggedIn and IsTransient values kept. Any exception accepted by
    /// AuthorizationFailure.IsNonRetryable is also converted, and all other exceptions pass through
    /// unchanged.
    /// </summary>
    public async Task<string> GetLicensedToken(ResilienceOptions options = null)
    {
        try
        {
            var token = await base.GetLicensedToken(new PollyRetryPolicyOptions
            {
                DurationOfBreakInSeconds = options?.DurationOfBreakInSeconds ?? 0,
                ExceptionsAllowedBeforeBreaking = options?.ExceptionsAllowedBeforeBreaking ?? 0,
                NumberOfRetries = options?.NumberOfRetries ?? 0,
                RetryIntervalInMilliseconds = options?.RetryIntervalInMilliseconds ?? 0
            });
            return token;
        }
        catch (global::DorneBex.Licensing.Exceptions.AuthorizationTokenNotAvailableException ex)
        {
            throw new global::DorneBex.DataSync.Exceptions.AuthorizationTokenNotAvailableException(ex.UserNotLoggedIn, "AuthorizationTokenProvider.GetLicenseToken failed to get a valid token.", ex)
            {
                IsTransient = ex.IsTransient
            };
        }
        catch (Exception ex) when (AuthorizationFailure.IsNonRetryable(ex))
        {
            // The first argument true reports the failure as not-logged-in whatever the original
            // state was, so callers treat it as needing re-authentication; IsTransient is left
            // unset here.
            throw new global::DorneBex.DataSync.Exceptions.AuthorizationTokenNotAvailableException(
                true, "AuthorizationTokenProvider.GetLicenseToken failed: re-authentication required.", ex);
        }
    }

    /// <summary>
    /// Unlike GetLicensedToken, only the licensing-side unavailability exception is converted;
    /// non-retryable failures propagate as the base throws them.
    /// </summary>
    public override async Task<string> GetUnlicensedToken()
    {
        try
        {
            var token = await base.GetUnlicensedToken();
            return token;
        }
        catch (global::DorneBex.Licensing.Exceptions.AuthorizationTokenNotAvailableException ex)
        {
            // re-wrap with properties intact (better exception classification in datasync components)
            throw new global::DorneBex.DataSync.Exceptions.AuthorizationTokenNotAvailableException(ex.UserNotLoggedIn, "AuthorizationTokenProvider.GetUnlicensedToken failed to get an unlicensed token.", ex)
            {
                IsTransient = ex.IsTransient
            };
        }
    }

    public void MarkLicenseTokenAsStale()
    {
        // Looks up the manager for TargetProduct in the account manager passed to the constructor.
        _accountManager.LicenseAssignmentManagers[TargetProduct].MarkLicenseTokenAsStale();
    }
}
