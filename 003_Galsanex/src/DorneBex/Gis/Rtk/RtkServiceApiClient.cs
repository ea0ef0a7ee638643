/*
 * Talks to the RTK correction service over HTTP and drives a receiver's NTRIP controller. Every
 * request goes through Send, which refreshes the active user, adds that user's sign-in token as a
 * Bearer header and serialises any body as JSON; Read deserialises replies. StartCorrectionStream
 * asks the service for a session, stores it together with the controller, subscribes to controller
 * state changes and connects to the caster. From then on, each controller state change rebuilds
 * ActiveSession and raises SessionStateChanged. StopCorrectionStream undoes these steps in reverse
 * and then deletes the service session.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.WebApi.Shared.Rtk;
using GARRINIX.Devices;
using GARRINIX.Ntrip;
using Galsanex.Exceptions;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Subscription;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace DorneBex.Gis.Rtk
{
    /// <summary>
    /// Client of the RTK correction service at <see cref="IAppSettings.RtkServiceApiUrl"/>: the service
    /// opens a session that names the caster stream, and the receiver's NTRIP controller streams it.
    /// The session's state follows the controller's.
    /// </summary>
    public class RtkServiceApiClient : IRtkServiceApiClient
    {
        private readonly IAccountManager _accountManager;
        private readonly IAuthenticationService _authenticationService;
        private readonly IAppSettings _settings;
        private readonly ILogger _logger;
        /// <summary>
        /// One client per instance, reused for every request. Each request carries its own full URL
        /// and headers.
        /// </summary>
        private readonly HttpClient _httpClient = new();
        /// <summary>
        /// Set only between a start and a stop, and the state handler is attached exactly while it
        /// is set.
        /// </summary>
        private NtripController? _controller;
        /// <summary>
        /// Null means there is no open session, and UpdateSession then does nothing.
        /// </summary>
        private RtkSessionInfo? _sessionInfo;

        public RtkServiceApiClient(
            IAccountManager accountManager,
            IAuthenticationService authenticationService,
            IAppSettings settings,
            ILogger logger)
        {
            _accountManager = accountManager;
            _authenticationService = authenticationService;
            _settings = settings;
            _logger = logger;
        }

        public RtkSession? ActiveSession { get; private set; }

        /// <summary>
        /// Sent when a session is created and changed through SetUseLocalDatum. The value is kept
        /// even while no session is open.
        /// </summary>
        public bool UseLocalDatum { get; private set; }

        public event EventHandler<RtkSessionStateChangedEventArgs>? SessionStateChanged;

        public async Task<RTKServiceCredentials?> GetCredentials(LicenseToken licenseToken)
        {
            using var response = await Send(HttpMethod.Post, RtkServiceEndpoints.Credentials,
                new { licenseToken.LicenseAssignmentId, LicenseToken = licenseToken.AccessToken });
            // A 404 answer gives null. Any other failure status throws HttpRequestException from
            // EnsureSuccessStatusCode.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            response.EnsureSuccessStatusCode();
            return await Read<RTKServiceCredentials>(response);
        }

        public async Task StartCorrectionStream(RTKServiceCredentials credentials, IGnssReceiver receiver)
        {
            using var response = await Send(HttpMethod.Post, RtkServiceEndpoints.Sessions,
                new { UseLocalDatum });
            response.EnsureSuccessStatusCode();
            var session = await Read<RtkSessionInfo>(response);

            _logger.LogInformation("Starting the RTK correction stream {MountPoint} on {CasterHost}:{CasterPort}",
                session.MountPoint, session.CasterHost, session.CasterPort);

            // The session is stored and the handler attached before connecting, so state changes
            // raised during Connect already reach SessionStateChanged.
            _sessionInfo = session;
            _controller = receiver.NtripController;
            _controller.StateChanged += OnControllerStateChanged;
            // Publishes Connecting at once, before the controller reports any state.
            UpdateSession(NtripState.Connecting);

            try
            {
                var addresses = await Dns.GetHostAddressesAsync(session.CasterHost);
                // Only an IPv4 address is used. If DNS returns none, First throws
                // InvalidOperationException, which the catch turns into a stop followed by a
                // rethrow.
                var hostAddress = addresses.First(a => a.AddressFamily == AddressFamily.InterNetwork).GetAddressBytes();
                // A virtual reference station is placed at the rover, so the rover's GGA is sent to it.
                await _controller.Connect(hostAddress, session.CasterPort, session.MountPoint, NTripAuthenticationType.Basic,
                    new NetworkCredential(credentials.Username, credentials.Password), session.IsVirtualRtk, session.CasterHost);
            }
            catch
            {
                // A stream that failed to start ends its service session too, so the next start begins afresh.
                await StopCorrectionStream();
                // If StopCorrectionStream itself throws, for instance on the DELETE, that
                // exception replaces the one rethrown here.
                throw;
            }
        }

        public async Task StopCorrectionStream()
        {
            // The session is captured before the fields are cleared, so the DELETE can still name
            // it afterwards.
            var session = _sessionInfo;
            if (_controller is { } controller)
            {
                // Unsubscribing before Disconnect stops the controller's final state changes from
                // rebuilding ActiveSession while _sessionInfo is still set.
                controller.StateChanged -= OnControllerStateChanged;
                controller.Disconnect();
                _controller = null;
            }

            _sessionInfo = null;
            ActiveSession = null;
            // Inactive is raised even when there was no session or controller, so every stop
            // announces its end.
            SessionStateChanged?.Invoke(this, new RtkSessionStateChangedEventArgs(NtripState.Inactive));

            // Local state is already cleared when the DELETE runs, so a failed DELETE throws but
            // leaves the client stopped.
            if (session != null)
            {
                using var response = await Send(HttpMethod.Delete, RtkServiceEndpoints.Session(session.SessionId));
                response.EnsureSuccessStatusCode();
            }
        }

        public async Task SetUseLocalDatum(bool useLocalDatum)
        {
            // With an open session, the service changes its datum and returns the new
            // specification, which ActiveSession then shows with its current state. Without a
            // session, only the flag changes.
            if (_sessionInfo is { } session)
            {
                using var response = await Send(HttpMethod.Put, RtkServiceEndpoints.SessionDatum(session.SessionId),
                    new { UseLocalDatum = useLocalDatum });
                response.EnsureSuccessStatusCode();
                session.DatumSpecification = await Read<DatumSpecification?>(response);
                UpdateSession(ActiveSession?.State ?? NtripState.Inactive);
            }

            // Reached only after a successful request. A failed request throws first and leaves
            // the previous value in place.
            UseLocalDatum = useLocalDatum;
        }

        private void OnControllerStateChanged(object? sender, EventArgs e)
        {
            // The controller passes itself as the sender, and any other sender is ignored.
            if (sender is NtripController controller)
            {
                UpdateSession(controller.State);
            }
        }

        private void UpdateSession(NtripState state)
        {
            if (_sessionInfo is not { } session)
            {
                return;
            }

            // A fresh RtkSession is built on each change, combining the latest state with the
            // session's datum and virtual flag.
            ActiveSession = new RtkSession(state, session.DatumSpecification, session.IsVirtualRtk);
            SessionStateChanged?.Invoke(this, new RtkSessionStateChangedEventArgs(state));
        }

        /// <summary>
        /// Without an active user, no request is sent and NoActiveUserException is thrown; a failed
        /// token lookup throws instead of sending an unauthenticated request.
        /// </summary>
        private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body = null)
        {
            var currentUser = await _accountManager.RefreshActiveUserAccount();
            if (currentUser == null)
            {
                throw new NoActiveUserException($"Failed to get current user for the RTK service request {path}");
            }

            var idToken = await _authenticationService.GetTokenSilentAsync(
                currentUser.UserAccountId) ?? throw new InvalidOperationException($"Failed to get a token for the RTK service request {path}");

            // The path is appended directly to the setting, so the URL is well formed only when
            // RtkServiceApiUrl ends with a separator.
            var request = new HttpRequestMessage(method, $"{_settings.RtkServiceApiUrl}{path}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken.AccessToken);
            if (body != null)
            {
                // Newtonsoft.Json with default settings writes property names as declared in the
                // anonymous types, for example UseLocalDatum.
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            // The response comes back unchecked, and each caller disposes it and decides which
            // status codes count as errors.
            return await _httpClient.SendAsync(request);
        }

        private static async Task<T> Read<T>(HttpResponseMessage response)
        {
            var json = await response.Content.ReadAsStringAsync();
            // The ! marker only silences the compiler. A JSON null body still yields null, which
            // the datum read relies on.
            return JsonConvert.DeserializeObject<T>(json)!;
        }

        /// <summary>
        /// A session the service opened: the caster stream to connect to and the datum of its corrections.
        /// </summary>
        private sealed class RtkSessionInfo
        {
            /// <summary>
            /// Filled from the service's JSON by property name. DatumSpecification is the only
            /// member changed after creation.
            /// </summary>
            public string SessionId { get; set; } = "";
            public string CasterHost { get; set; } = "";
            public int CasterPort { get; set; }
            public string MountPoint { get; set; } = "";
            public DatumSpecification? DatumSpecification { get; set; }
            public bool IsVirtualRtk { get; set; }
        }
    }

    // Paths inferred from the client; no server code is in the tree.
    public static class RtkServiceEndpoints
    {
        public const string Credentials = "credentials";

        public const string Sessions = "sessions";

        /// <summary>
        /// Session("abc") gives "sessions/abc" and SessionDatum("abc") gives "sessions/abc/datum".
        /// The id is inserted as it is, without URL encoding.
        /// </summary>
        public static string Session(string sessionId) => Sessions + "/" + sessionId;

        public static string SessionDatum(string sessionId) => Session(sessionId) + "/datum";
    }
}
