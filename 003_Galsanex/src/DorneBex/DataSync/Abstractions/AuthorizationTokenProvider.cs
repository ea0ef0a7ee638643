/*
 * Both token methods first refresh the active account, and with no signed-in user they throw
 * AuthorizationTokenNotAvailableException with true as the first argument; every other failure
 * passes false. The licensed path picks the selected licence assignment for the product given at
 * construction and asks the account manager for a valid token. The unlicensed path asks the
 * authentication service for a silent sign-in token. HttpRequestException is wrapped with
 * IsTransient set, so callers can tell network failures apart from a missing licence or token.
 * Subclasses fix the product through the constructor and may override the unlicensed path.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DorneBex.Licensing.Exceptions; using Galsanex.Exceptions;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.WebApi.Shared.Models.Enums;
using Galsanex.Services;
using Galsanex.Subscription;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.Abstractions.Services.Cloud
{
    /// <summary>
    /// Bearer tokens for the cloud backend: a licence token of the product for licensed calls, the
    /// sign-in token for unlicensed ones. Without a signed-in user, or without a valid licence,
    /// no token is given.
    /// </summary>
    public abstract class AuthorizationTokenProvider
    {
        private readonly IAccountManager _accountManager;
        private readonly IAuthenticationService _authenticationService;
        private readonly ILicenseManagerService _licenseManagerService;
        private readonly ILogger _logger;

        protected AuthorizationTokenProvider(IAccountManager accountManager, IAuthenticationService authenticationService,
            ILicenseManagerService licenseManagerService, ILoggerFactory loggerFactory, TargetProduct targetProduct)
        {
            _accountManager = accountManager;
            _authenticationService = authenticationService;
            _licenseManagerService = licenseManagerService;
            // The category is the runtime type, so each subclass logs under its own name.
            _logger = loggerFactory.CreateLogger(GetType());
            TargetProduct = targetProduct;
        }

        public TargetProduct TargetProduct { get; }

        public async Task<string> GetLicensedToken(PollyRetryPolicyOptions options)
        {
            var account = await _accountManager.RefreshActiveUserAccount();
            if (account == null)
            {
                throw new AuthorizationTokenNotAvailableException(true, "No user is signed in");
            }

            // When LicenseAssignments is null or nothing selected matches this product, null is
            // passed as the assignment id. When several match, the first one wins.
            var assignment = account.LicenseAssignments?.FirstOrDefault(a => a.IsSelected && a.TargetProduct == TargetProduct);
            string token;
            try
            {
                // Only HttpRequestException is translated here. Any other exception from this call
                // propagates unchanged.
                token = await _accountManager.GetValidLicenseToken(account.UserAccountId, assignment?.LicenseAssignmentId, options);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Licence token for {Product} not available", TargetProduct);
                throw new AuthorizationTokenNotAvailableException(false, "The licence token could not be fetched", ex) { IsTransient = true };
            }

            // A null or empty token is reported as having no valid licence, and this case is not
            // marked transient.
            if (string.IsNullOrEmpty(token))
            {
                throw new AuthorizationTokenNotAvailableException(false, $"No valid licence for {TargetProduct}");
            }
            return token;
        }

        public virtual async Task<string> GetUnlicensedToken()
        {
            var account = await _accountManager.RefreshActiveUserAccount();
            if (account == null)
            {
                throw new AuthorizationTokenNotAvailableException(true, "No user is signed in");
            }

            try
            {
                var token = await _authenticationService.GetTokenSilentAsync(account.UserAccountId);
                // A null result and a null AccessToken both become the non-transient exception.
                // Although it is thrown inside the try, the catch takes only HttpRequestException,
                // so it escapes unchanged.
                return token?.AccessToken ?? throw new AuthorizationTokenNotAvailableException(false, "The sign-in token is not available");
            }
            catch (HttpRequestException ex)
            {
                throw new AuthorizationTokenNotAvailableException(false, "The sign-in token could not be fetched", ex) { IsTransient = true };
            }
        }
    }
}
