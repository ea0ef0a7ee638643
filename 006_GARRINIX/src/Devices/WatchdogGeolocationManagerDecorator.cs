/*
 * Wraps an IGeolocationManager and passes calls, properties and most events straight through,
 * while watching for positions that stop arriving. Positions from the wrapped manager are recorded
 * and re-raised through this class's own PositionChanged. Each position resets a watchdog, which
 * is started only after a successful StartListeningAsync for NMEA or receiver-backed providers.
 * When the 7 s watchdog expires while listening, the last position is republished as a copy with
 * an invalid fix and no accuracy; a successful StopListeningAsync or Dispose releases the timer.
 */
using GARRINIX.Positioning;
using LorroMex;
using LorroMex.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GARRINIX.Devices
{
    public sealed class WatchdogGeolocationManagerDecorator : IGeolocationManager, IDisposable
    {
        /// <summary>
        /// Seven seconds without a position while listening triggers the invalid-fix report.
        /// </summary>
        private static readonly TimeSpan NoFixTimeout = TimeSpan.FromSeconds(7);
        private readonly IGeolocationManager _geolocationManager;
        private readonly ILogger _logger;
        private WatchdogTimer _watchDog;

        public WatchdogGeolocationManagerDecorator(IGeolocationManager geolocationManager, ILogger logger)
        {
            _geolocationManager = geolocationManager ?? throw new ArgumentNullException(nameof(geolocationManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Every position from the wrapped manager passes through WhenPositionChanges before
            // reaching this class's subscribers.
            _geolocationManager.PositionChanged += WhenPositionChanges;
        }

        public void Dispose()
        {
            _watchDog?.Dispose();
        }

        public bool IsListening => _geolocationManager.IsListening;

        public event EventHandler IsListeningChanged
        {
            // Subscriptions go straight to the wrapped manager's event, so it raises these
            // handlers directly; of the events here, only PositionChanged is raised by this class.
            add => _geolocationManager.IsListeningChanged += value;
            remove => _geolocationManager.IsListeningChanged -= value;
        }

        public GnssPosition LastReceivedPosition { get; private set; }

        public string ProviderName => _geolocationManager.ProviderName;

        public Task<GnssPosition> GetLastKnownLocationAsync()
        {
            return _geolocationManager.GetLastKnownLocationAsync();
        }

        public Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = default, CancellationToken? cancellationToken = default)
        {
            return _geolocationManager.GetPositionAsync(timeout, cancellationToken);
        }

        /// <summary>
        /// Raised only by UpdatePosition, both for forwarded positions and for the invalid-fix
        /// copy.
        /// </summary>
        public event EventHandler<GnssPositionReceivedEventArgs> PositionChanged;

        public async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance,
            CancellationToken? cancellationToken = null)
        {
            // The watchdog starts only when the wrapped manager reports success; a false result is
            // passed on and nothing else changes.
            var result = await _geolocationManager.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);
            if (!result) return false;
            StartWatchdog();
            return true;
        }

        public async Task<bool> StopListeningAsync()
        {
            // A failed stop leaves the watchdog running.
            var result = await _geolocationManager.StopListeningAsync();
            if (!result) return false;
            StopWatchdog();
            return true;
        }

        public IGeoLocator CurrentProvider => _geolocationManager.CurrentProvider;

        /// <summary>
        /// Set this value when the user has elected to disable the provider
        /// </summary>
        public bool IsUserDisconnect
        {
            get => _geolocationManager.IsUserDisconnect;
            set => _geolocationManager.IsUserDisconnect = value;
        }

        public IReadOnlyList<IGeoLocator> LastDetectedProviders => _geolocationManager.LastDetectedProviders;

        public event EventHandler CurrentProviderChanged
        {
            add => _geolocationManager.CurrentProviderChanged += value;
            remove => _geolocationManager.CurrentProviderChanged -= value;
        }

        public Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken)
        {
            return _geolocationManager.DetectAvailableProviders(cancellationToken);
        }

        public Task EnableProvider(IGeoLocator locator)
        {
            return _geolocationManager.EnableProvider(locator);
        }

        public event EventHandler<ProviderEventArgs> ProviderDetected
        {
            add => _geolocationManager.ProviderDetected += value;
            remove => _geolocationManager.ProviderDetected -= value;
        }

        public event EventHandler<ProviderEventArgs> ProviderRemoved
        {
            add => _geolocationManager.ProviderRemoved += value;
            remove => _geolocationManager.ProviderRemoved -= value;
        }

        public event EventHandler<ProviderEventArgs> ProviderUpdated
        {
            add => _geolocationManager.ProviderUpdated += value;
            remove => _geolocationManager.ProviderUpdated -= value;
        }

        public async Task<IGeoLocationSession> StartCaptureSession()
        {
            return await _geolocationManager.StartCaptureSession().ConfigureAwait(false);
        }

        public async Task<IGeoLocationSession> StartNavigationSession()
        {
            return await _geolocationManager.StartNavigationSession().ConfigureAwait(false);
        }

        /// <summary>
        /// Nothing is published when listening has stopped or no position has been seen yet.
        /// Otherwise an invalid, NotAvailable copy with empty accuracy is raised and becomes
        /// LastReceivedPosition, so a later timeout republishes that invalid copy.
        /// </summary>
        private void OnWatchdogTimeout()
        {
            if (!IsListening) return;
            _logger.Warn("NMEA data timeout");
            var lastPosition = LastReceivedPosition;
            if (lastPosition == null) { _logger.Debug("Last position raised was already null"); return; } 
            var args = new GnssPositionReceivedEventArgs(new GnssPosition(lastPosition)
            {
                FixType = FixType.NotAvailable,
                FixQuality = FixQuality.Invalid,
                Accuracy = new GnssPositionAccuracy(null, null, null) { EstimatedHorizontalError = null }
            });
            UpdatePosition(args);
        }

        private void StartWatchdog()
        {
            // Providers that are neither NMEA locators nor receiver locators with a non-null
            // Receiver get no watchdog.
            var provider = _geolocationManager.CurrentProvider;
            if (!(provider is INmeaGeoLocator) && !(provider is IGnssReceiverGeoLocator { Receiver: 
            { }}))
                return;

            _watchDog = WatchdogTimer.Start(NoFixTimeout, OnWatchdogTimeout);
        }

        private void StopWatchdog()
        {
            // The field is cleared after disposal, so the Reset in WhenPositionChanges and a later
            // Dispose find no timer.
            _watchDog?.Dispose();
            _watchDog = null;
        }

        private void UpdatePosition(GnssPositionReceivedEventArgs args)
        {
            // LastReceivedPosition is set before the event fires, so handlers that read it see the
            // position being raised.
            LastReceivedPosition = args.Position;
            PositionChanged?.Invoke(this, args);
        }

        private void WhenPositionChanges(object sender, GnssPositionReceivedEventArgs e)
        {
            try
            {
                // If a position arrives while the timer is being disposed, Reset throws
                // ObjectDisposedException; this is logged and the position is still forwarded.
                if (IsListening) _watchDog?.Reset();
            }
            catch (ObjectDisposedException ex)
            {
                _logger.Warn("Watchdog was already disposed", ex);
            }

            UpdatePosition(e);
        }
    }
}
