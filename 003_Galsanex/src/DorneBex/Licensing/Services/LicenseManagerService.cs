using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.WebApi.Shared.Models.Enums;
using Galsanex.Model;
using Newtonsoft.Json;

namespace DorneBex.Licensing.Services
{
    /// <summary>
    /// The app's client of the licensing server's trial service, on the licensing API address like
    /// LicenseTokenManager. Any failed or refused call is no answer (null). The path is inferred from the
    /// client: no server code is in the tree.
    /// </summary>
    public sealed class LicenseManagerService : ILicenseManagerService
    {
        private const string TrialEligibility = "/api/licensing/trial-eligibility?product=";

        private readonly HttpClient _client;

        public LicenseManagerService(IAppSettings settings)
        {
            _client = new HttpClient { BaseAddress = new Uri(settings.LicensingApiUrl) };
        }

        public async Task<TrialEligibility?> ValidateTrialEligibilityAsync(string bearerToken, TargetProduct product)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, TrialEligibility + product);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            try
            {
                using var response = await _client.SendAsync(request).ConfigureAwait(false);
                return response.IsSuccessStatusCode
                    ? JsonConvert.DeserializeObject<TrialEligibility>(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
                    : null;
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }
    }
}
