/*
 * Wraps the licensing web API in HTTP calls: acquiring, refreshing and deactivating license
 * tokens, listing devices, license assignments and subscriptions, starting a trial, fetching an
 * unlicensed token and the signing keys, and probing liveness. Every method builds a fresh
 * HttpRequestMessage and sends it through the one shared HttpClient, whose base address resolves
 * the relative paths. Most calls attach the caller's Azure AD access token as a Bearer header,
 * while the refresh call sends only the refresh token in its body. Tokens returned by acquire and
 * refresh are stamped with the local receipt time in Unix seconds. The only state kept between
 * calls is the cached public keys and the liveness stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LorroMex.Logging;
using Newtonsoft.Json;
using Galsanex.Exceptions;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Services;

namespace Galsanex.Subscription
{
    public class LicenseTokenManager : ILicenseTokenManager
    {
        /// <summary>
        /// Set only by FetchLicenseTokenPublicKeys, so it stays null until that method has run.
        /// </summary>
        public PublicKeys CachedPublicKeys { get; private set; }

        private readonly ILogger _logger;
        private readonly IAppSettings _settings;
        private readonly HttpClient _client;

        /// <summary>
        /// Passes a null client so the private constructor builds its own HttpClient from
        /// LicensingApiUrl.
        /// </summary>
        public LicenseTokenManager(ILogger logger, IAppSettings settings) : this(logger, settings, null) { }

        /// <summary>
        /// Lets the caller supply the HttpClient; the relative request paths then resolve against
        /// that client's own base address, not LicensingApiUrl.
        /// </summary>
        public static LicenseTokenManager Create(ILogger logger, IAppSettings settings, HttpClient client) => new LicenseTokenManager(logger, settings, client);

        /// <summary>
        /// Caches how long it's been since the last successful online check. We do this only once per minute (or more) so we don't keep making unnecessary http calls.
        /// </summary>
        private readonly Stopwatch _lastOnlineCheck = new Stopwatch();

        private LicenseTokenManager(ILogger logger, IAppSettings settings, HttpClient client)
        {
            _logger = logger;
            _settings = settings;

            // This check runs before the client is chosen, so a null LicensingApiUrl throws even
            // when a client is injected.
            if (settings.LicensingApiUrl == null)
            {
                throw new ArgumentNullException(nameof(settings.LicensingApiUrl));
            }
            
            if (client == null)
            {
                // new Uri(string) needs an absolute URL here; a relative or malformed value throws
                // UriFormatException.
                client = new HttpClient {BaseAddress = new Uri(settings.LicensingApiUrl)};
            }

            _client = client;
        }

        /// <summary>
        /// Posts to license service to create new license tokens for the user.
        /// </summary>
        /// <returns>The response from the server, or null when we failed to get a proper response</returns>
        public async Task<LicenseToken> AcquireLicenseTokenAsync(AzureAdToken azureAdToken,
            CreateLicenseTokenRequest request)
        {
            // Declared outside the try so the catch can read the status code; it stays null when
            // SendAsync itself throws, which is why the catch uses ?.
            var httpResponse = default(HttpResponseMessage);
            try
            {
                var requestMessage = new HttpRequestMessage(
                    HttpMethod.Post,
                    "/api/licensing/create-license");

                requestMessage.Content = new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8,
                    "application/json");

                requestMessage.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                        azureAdToken.AccessToken);
                
                _logger.Debug("Requesting token from license API");
                httpResponse = await _client.SendAsync(requestMessage).ConfigureAwait(false);
                // A non-success status throws here and lands in the catch, where 409 is
                // translated.
                httpResponse.EnsureSuccessStatusCode();

                var stringResponse = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                var token = JsonConvert.DeserializeObject<LicenseToken>(stringResponse);
                if (token is not null)
                {
                    // The with expression returns a copy carrying LocalUtcTime as the Unix seconds
                    // at receipt; the deserialized object is left as it was.
                    return token with { LocalUtcTime = DateTimeOffset.Now.ToUnixTimeSeconds() };                   
                }

                // Reached when the body deserializes to null, for example the literal "null"; the
                // catch rethrows it unchanged because the status was a success.
                throw new FormatException($"Failed to deserialize response: {stringResponse}");
            }
            catch
            {
                // Only 409 Conflict becomes DeviceLimitReachedException, carrying the request's
                // LicenseAssignmentId; every other failure is rethrown by the bare throw, keeping
                // its stack trace.
                if (httpResponse?.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    throw new DeviceLimitReachedException("Could not complete request because device limit was reached", request.LicenseAssignmentId);
                }

                throw;
            }
        }

        /// <summary>
        /// Returns a fresh token on success; 401 becomes InvalidRefreshTokenException, 403 becomes
        /// InvalidSubscriptionException, and any other failure surfaces as a plain Exception or
        /// whatever the retry delegate throws.
        /// </summary>
        public async Task<LicenseToken> RefreshLicenseTokenAsync(string userAccountId, LicenseToken licenseToken, PollyRetryPolicyOptions options)
        {
            //Wrap the call to the API in a policy so that polly will retry if it thinks it's worth retrying
            var retryPolicy = PollyPolicies.GetRetryPolicyFunc(_settings, _logger, options);
            // The request is built inside the delegate so each attempt gets a new
            // HttpRequestMessage; HttpClient refuses to send the same message instance twice.
            var httpResponse = await retryPolicy(async () =>
            {
                var requestMessage = new HttpRequestMessage(
                    HttpMethod.Post,
                     "/api/licensing/refresh-license-limited");

                // Serializes as {"RefreshToken":…,"UserAccountId":…}; this call carries no
                // Authorization header, so the refresh token in the body is the only credential
                // sent.
                var request = new { licenseToken.RefreshToken, UserAccountId = userAccountId };

                requestMessage.Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8,
                    "application/json");
                
                // Unlike the acquire call, this await has no ConfigureAwait(false).
                var response = await _client.SendAsync(requestMessage);
                switch (response.StatusCode)
                {
                    //We'll return the full HttpResponseMessage for certain status codes in order to inspect it below.
                    case System.Net.HttpStatusCode.BadRequest:  //400
                    case System.Net.HttpStatusCode.Unauthorized:  //401
                    case System.Net.HttpStatusCode.Forbidden:  //403
                        break;

                    default:
                        //Throw any other non-success status codes, which will then get retried as long as it's in the retry policy
                        response.EnsureSuccessStatusCodeOrPopulateExceptionWithStatusCode();
                        break;
                }

                // Only success responses and the three passed-through 4xx codes get this far.
                return response;
            });

            // The body is read before checking the status because every branch below either parses
            // or logs it.
            var responseString = await httpResponse.Content.ReadAsStringAsync();
            if (httpResponse.IsSuccessStatusCode)
            {
                var token = JsonConvert.DeserializeObject<LicenseToken>(responseString);
                if (token is not null)
                {
                    return token with { LocalUtcTime = DateTimeOffset.Now.ToUnixTimeSeconds() };
                }

                _logger.Warn($"Failed to deserialize token response: {responseString}");
                // A success whose body deserializes to null ends here after the body is logged.
                throw new Exception("Token was not included in response");
            }

            _logger.Debug($"Failed to refresh license token: {responseString}");
            // 401 and 403 get distinct exception types so callers can tell a bad refresh token
            // from a subscription problem.
            if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new InvalidRefreshTokenException(responseString);
            }

            if (httpResponse.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                throw new InvalidSubscriptionException(responseString);
            }

            // 400 Bad Request falls through to here, so the server's body becomes the message of a
            // plain Exception.
            _logger.Warn($"Unexpected response when refreshing license token: {responseString}");
            throw new Exception(responseString);
        }

        public async Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(AzureAdToken azureAdToken,
            string licenseAssignmentId)
        {
            var requestMessage = new HttpRequestMessage(
                HttpMethod.Get,
                LicensingAPIEndpoints.GetDevicesInLicense(licenseAssignmentId));

            requestMessage.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                    azureAdToken.AccessToken);

            var httpResponse = await _client.SendAsync(requestMessage);
            // Any non-success status throws before the body is read.
            httpResponse.EnsureSuccessStatusCode();

            var stringResponse = await httpResponse.Content.ReadAsStringAsync();

            var devices =
                JsonConvert.DeserializeObject<IEnumerable<DeviceDetails>>(stringResponse);
            // A body that deserializes to null, such as "null", yields an empty sequence rather
            // than null.
            return devices ?? Enumerable.Empty<DeviceDetails>();
        }

        public async Task<IReadOnlyList<LicenseAssignment>> FetchLicenseAssignmentsAsync(
            AzureAdToken azureAdToken)
        {
            var requestMessage = new HttpRequestMessage(
                HttpMethod.Get,
                 "/api/licensing/license-assignments");

            requestMessage.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                    azureAdToken.AccessToken);

            var httpResponse = await _client.SendAsync(requestMessage);
            httpResponse.EnsureSuccessStatusCode();

            var stringResponse = await httpResponse.Content.ReadAsStringAsync();
            // Only deserialization is wrapped, so HTTP failures above propagate without this
            // logging.
            try
            {
                var licenses =
                    JsonConvert
                        .DeserializeObject<IReadOnlyList<LicenseAssignment>>(stringResponse);

                return licenses ?? Array.Empty<LicenseAssignment>();
            }
            catch (Exception ex)
            {
                // The raw body is logged at Warn before the Error entry, and the exception is then
                // rethrown unchanged.
                _logger.Warn($"Failed to deserialize: {stringResponse}");
                _logger.Error("Failed to deserialize license assignments", ex);
                throw;
            }
        }

        public async Task<IReadOnlyList<SubscriptionInformation>> FetchSubscriptionsByUserAccountAsync(
            AzureAdToken token)
        {
            var requestMessage = new HttpRequestMessage(
                HttpMethod.Get,
                "/api/subscriptions");

            requestMessage.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                    token.AccessToken);

            var httpResponse = await _client.SendAsync(requestMessage);
            httpResponse.EnsureSuccessStatusCode();

            var stringResponse = await httpResponse.Content.ReadAsStringAsync();

            var subscriptions =
                JsonConvert
                    .DeserializeObject<IReadOnlyList<SubscriptionInformation>>(stringResponse);

            // As with the other list calls, a null deserialization result becomes an empty array.
            return subscriptions ?? Array.Empty<SubscriptionInformation>();
        }

        public async Task DeactivateUserLicenseTokensAsync(AzureAdToken azureAdToken,
            DeactivateLicenseRequest request)
        {
            // The request is a DELETE that still carries a JSON body describing what to
            // deactivate.
            var actionUrl = "/api/licensing/deactivate-license";
            var requestMessage = new HttpRequestMessage(
                HttpMethod.Delete,
                actionUrl);

                requestMessage.Content =
                    new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8, "application/json");

                requestMessage.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                        azureAdToken.AccessToken);
            // Only the send and the status check are guarded; failures are logged at Warn and
            // rethrown.
            try
            {
                var httpResponse =
                    await _client.SendAsync(requestMessage);

                httpResponse.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                _logger.Warn("Could not deactivate license token(s)", ex);
                throw;
            }
        }
  
        /// <summary>
        /// Returns the raw response body unparsed; the application query value is lowercase
        /// "galsanex".
        /// </summary>
        public async Task<string> GetUnlicensedToken(AzureAdToken token)
        {
            var requestMessage = new HttpRequestMessage(
                HttpMethod.Get,
                "/api/licensing/unlicensed?application=galsanex");

            requestMessage.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                    token.AccessToken);

            _logger.Debug("Requesting unlicensed token from license API");
            var httpResponse = await _client.SendAsync(requestMessage).ConfigureAwait(false);
            httpResponse.EnsureSuccessStatusCode();

            var stringResponse = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
            return stringResponse;
        }

        public async Task ActivateTrialSubscriptionAsync(AzureAdToken azureAdToken)
        {
            var requestMessage = new HttpRequestMessage(
                HttpMethod.Post,
                "/api/Recurly/CreateRecurlySubscriptionWithTrial");

            // Serializes to {"Application":"Galsanex"}. Note the capitalization differs from the
            // "galsanex" query value used for the unlicensed token.
            var request = new { Application = "Galsanex" };
            requestMessage.Content =
                new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8, "application/json");

            requestMessage.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                    azureAdToken.AccessToken);
            try
            {
                var httpResponse =
                    await _client.SendAsync(requestMessage);

                // Success here means only a 2xx status; the response body is never read.
                httpResponse.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                _logger.Warn("Could not activate trial subscription", ex);
                throw;
            }
        }

        public async Task<PublicKeys> FetchLicenseTokenPublicKeys()
        {
            // The key set is fetched without any Authorization header.
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/.well-known/jwks.json");

            try
            {
                _logger.Debug("Fetching public key from licensing API");
                var httpResponse = await _client.SendAsync(requestMessage);
                httpResponse.EnsureSuccessStatusCode();

                var response = await httpResponse.Content.ReadAsStringAsync();
                var publicKeys = JsonConvert.DeserializeObject<PublicKeys>(response);
                // The cache is assigned whatever deserialized, including null, before the null
                // check below throws.
                CachedPublicKeys = publicKeys;

                return publicKeys ??
                       throw new FormatException($"Failed to deserialize public key from: {response}");
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to fetch licensing API public key", ex);
                throw;
            }
        }
        
        /// <summary>
        /// Checks whether the Licensing API reports a healthy state. A successful check is reused for one minute.
        /// </summary>
        public async Task<bool> IsOnline()
        {
            // Worked case: a healthy check at 0 s restarts the stopwatch, a call at 30 s returns
            // true with no request, and a call at 75 s sends a new probe.
            if (_lastOnlineCheck.IsRunning)
            {
                //Only check online state for every minute if it's been running
                if (_lastOnlineCheck.Elapsed.TotalMinutes < 1)
                {
                    return true;
                }
            }
            var requestMessage = new HttpRequestMessage(
                HttpMethod.Get,
                "/liveness");

            try
            {
                _logger.Debug("Checking online state");
                var httpResponse = await _client.SendAsync(requestMessage);
                httpResponse.EnsureSuccessStatusCode();

                var response = await httpResponse.Content.ReadAsStringAsync();
                // The body must parse as a LicensingApiState name or number, and only Healthy
                // counts as online; any other state gives false.
                var isOnline = Enum.TryParse(response, out LicensingApiState state) && state == LicensingApiState.Healthy;
                if (isOnline)
                {
                    // Only a healthy result restarts the stopwatch, so after a failed probe past
                    // the minute the next call probes again.
                    _lastOnlineCheck.Restart();
                }
                _logger.Debug($"Liveness response: {response}");

                return isOnline;
            }
            catch (Exception ex)
            {
                _logger.Warn("Licensing API online check failed", ex);
                
                // Network errors and non-success statuses are reported as false rather than
                // thrown.
                return false;
            }
        }
    }
}
