/*
 * Wraps a platform geolocation manager and hands almost every property, method and event to it
 * unchanged, so callers see the platform's state directly. Event handlers are added to and removed
 * from the platform manager's own events rather than kept here. StartListeningAsync is the one
 * member with extra steps: it awaits the platform start, records a "Start GPS" analytics event
 * with the provider name and the current provider's runtime type name, and then clears the
 * user-disconnect flag. That flag also lives on the platform manager, so anything reading it there
 * sees the reset.
 */
using GARRINIX.Devices;
using GARRINIX.Positioning;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Ioc;

namespace Galsanex
{
    /// <summary>
    /// Forwards every member to the platform manager and adds one analytics event when listening
    /// starts.
    /// </summary>
    public class GalsanexGeoLocationManager : IGeolocationManager, IGeoLocator, IGeoLocationSessionProvider
    {
        private readonly IAnalytics _analytics;
        private readonly IGeolocationManager _platformGeolocationManager;


        /// <summary>
        /// The platform manager is required and throws ArgumentNullException when missing; the
        /// analytics service is stored as given.
        /// </summary>
        public GalsanexGeoLocationManager(IGeolocationManager platformGeolocationManager, IAnalytics analytics)
        {
            _platformGeolocationManager = platformGeolocationManager ?? throw new ArgumentNullException(nameof(platformGeolocationManager));
            _analytics = analytics;
        }

        public Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = default, CancellationToken? token = default) => _platformGeolocationManager.GetPositionAsync(timeout, token);

        public bool IsListening => _platformGeolocationManager.IsListening;

        public event EventHandler IsListeningChanged
        {
            add => _platformGeolocationManager.IsListeningChanged += value;
            remove => _platformGeolocationManager.IsListeningChanged -= value;
        }

        public event EventHandler<GnssPositionReceivedEventArgs> PositionChanged
        {
            add => _platformGeolocationManager.PositionChanged += value;
            remove => _platformGeolocationManager.PositionChanged -= value;
        }

        public Task<GnssPosition> GetLastKnownLocationAsync() => _platformGeolocationManager.GetLastKnownLocationAsync();

        public async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken = default)
        {
            // ConfigureAwait(false) means the analytics call and flag reset may run off the
            // caller's context.
            var success = await _platformGeolocationManager.StartListeningAsync(minimumTime, minimumDistance, cancellationToken).ConfigureAwait(false);

            // The event is recorded whatever the platform start returned, so a failed start is
            // tracked as well; the provider name and type are read after the start completes.
            _analytics.TrackEvent("Start GPS", new Dictionary<string, string> { { "Provider", this.ProviderName }, { "Type", this.CurrentProvider.GetType().Name } });
            // Starting to listen counts as a reconnect, so the shared flag is cleared on the
            // platform manager after every start attempt.
            IsUserDisconnect = false;

            return success;
        }

        public Task<bool> StopListeningAsync() => _platformGeolocationManager.StopListeningAsync();
       

        public string ProviderName => _platformGeolocationManager.ProviderName;

        public GnssPosition LastReceivedPosition => _platformGeolocationManager.LastReceivedPosition;

        public IGeoLocator CurrentProvider => _platformGeolocationManager.CurrentProvider;

        public Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken) => _platformGeolocationManager.DetectAvailableProviders(cancellationToken);

        public Task EnableProvider(IGeoLocator locator) => _platformGeolocationManager.EnableProvider(locator);

        public IReadOnlyList<IGeoLocator> LastDetectedProviders => _platformGeolocationManager.LastDetectedProviders;

        public event EventHandler CurrentProviderChanged
        {
            add => _platformGeolocationManager.CurrentProviderChanged += value;
            remove => _platformGeolocationManager.CurrentProviderChanged -= value;
        }

        public event EventHandler<ProviderEventArgs> ProviderDetected
        {
            add => _platformGeolocationManager.ProviderDetected += value;
            remove => _platformGeolocationManager.ProviderDetected -= value;
        }
         public event EventHandler<ProviderEventArgs> ProviderUpdated
        {
            add => _platformGeolocationManager.ProviderUpdated += value;
            remove => _platformGeolocationManager.ProviderUpdated -= value;
        }
        public event EventHandler<ProviderEventArgs> ProviderRemoved
        {
            add => _platformGeolocationManager.ProviderRemoved += value;
            remove => _platformGeolocationManager.ProviderRemoved -= value;
        }

        /// <summary>
        /// Reads and writes go straight to the platform manager, so this wrapper holds no copy of
        /// the flag.
        /// </summary>
        public bool IsUserDisconnect { get => _platformGeolocationManager.IsUserDisconnect; set => _platformGeolocationManager.IsUserDisconnect = value; }

     

        /// <summary>
        /// The session methods here map to the platform's Try-prefixed methods and pass back
        /// whatever session, or null, those return.
        /// </summary>
        public async Task<IGeoLocationSession> StartCaptureSession()
        {
            return await _platformGeolocationManager.TryStartCaptureSession().ConfigureAwait(false);
        }

        public async Task<IGeoLocationSession> StartNavigationSession()
        {
            return await _platformGeolocationManager.TryStartNavigationSession().ConfigureAwait(false);
        }
    }
}
