using LorroMex.Logging;
using GARRINIX.CoordinateSystems;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GARRINIX.Devices
{
    /// <summary>
    /// Provides a decorator that wraps the IGeolocationManager, transforming the position to the target SRID
    /// </summary>
    public class SpatialCoordinateTransformGeolocationManagerDecorator : IGeolocationManager
    {
        #region Fields

        private readonly IGeolocationManager _geolocationManager;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SpatialCoordinateTransformGeolocationManagerDecorator"/> class.
        /// </summary>
        /// <param name="geolocationManager">The geolocation manager.</param>
        /// <param name="spatialReferenceDirectory">The spatial reference directory.</param>
        /// <param name="logger">The logger.</param>
        public SpatialCoordinateTransformGeolocationManagerDecorator(IGeolocationManager geolocationManager, ISpatialReferenceDirectory spatialReferenceDirectory, ILogger logger)
        {
            // The spatial services are built here rather than injected, so the source and target
            // SRIDs come from the given directory.
            SpatialServices = new SpatialReferenceServices(spatialReferenceDirectory, logger);
            Logger = logger;
            _geolocationManager = geolocationManager;
            // The decorator subscribes to the wrapped manager's position event for its whole
            // lifetime; Dispose removes this handler. Without disposal the wrapped manager keeps
            // this instance alive.
            _geolocationManager.PositionChanged += OnPositionChanged;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Handles the PositionReceived event of the geolocationManager control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="GnssPositionReceivedEventArgs"/> instance containing the event data.</param>
        protected async void OnPositionChanged(object sender, GnssPositionReceivedEventArgs e)
        {
            // The position is converted in place before listeners are told, so subscribers always
            // receive the converted coordinates; on failure they still receive the event with the
            // unconverted position, after TransformFailed has fired. Because this handler is async
            // void, an exception escaping here cannot be observed by the wrapped manager.
            await TransformPosition(e);
            RaisePositionChanged(e);
        }

        /// <summary>
        /// Raises the position received event.
        /// </summary>
        /// <param name="e">The <see cref="GnssPositionReceivedEventArgs"/> instance containing the event data.</param>
        protected void RaisePositionChanged(GnssPositionReceivedEventArgs e)
        {
            // Listeners subscribe to this instance's own event, not the wrapped one, so they only
            // ever see positions that went through TransformPosition.
            PositionChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Transforms the position to the target SRID
        /// </summary>
        /// <param name="e">The <see cref="GnssPositionReceivedEventArgs"/> instance containing the event data.</param>
        /// <returns></returns>
        protected virtual async Task TransformPosition(GnssPositionReceivedEventArgs e)
        {
            // Events without a position are forwarded untouched.
            if (e.Position != null)
            {
                // A target SRID of 0 means no target is configured, so positions pass through
                // unchanged.
                if (SpatialServices.TargetSrid != 0)
                {
                    // A position without its own SRID is assumed to be in the configured source
                    // SRID. The cast assumes SourceSrid fits in an int.
                    int fromSrid = (int)(e.Position.Srid ?? SpatialServices.SourceSrid);
                    // No conversion is attempted when source and target already match, or when the
                    // source SRID is 0, which is treated as unknown. The repeated TargetSrid check
                    // is already guaranteed by the enclosing test.
                    if (fromSrid != SpatialServices.TargetSrid && fromSrid != 0 && SpatialServices.TargetSrid != 0)
                    {
                        try
                        {
                            // Transform is expected to update e.Position itself; nothing is
                            // assigned back. ConfigureAwait(false) means RaisePositionChanged may
                            // run on a thread-pool thread rather than the thread that raised the
                            // original event, so UI subscribers must marshal back themselves.
                            await SpatialServices.Transform(fromSrid, SpatialServices.TargetSrid, e.Position).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // Failures are logged and reported rather than rethrown, so one bad
                            // conversion never stops later positions from being delivered.
                            Logger.Warn($"Failed to transform geolocation coordinate from from {fromSrid} to {SpatialServices.TargetSrid}", ex);
                            // The event args carry the original event data plus both SRIDs, so a
                            // handler can tell which conversion failed.
                            TransformFailed?.Invoke(this, new SpatialTransformationFailedEventArgs(e, fromSrid, SpatialServices.TargetSrid));
                        }
                    }
                }
            }
        }

        #endregion Methods

        #region IGeolocationManager Members

        /// <summary>
        /// The logger
        /// </summary>
        public ILogger Logger { get; }

        /// <summary>
        /// Gets the spatial services.
        /// </summary>
        /// <value>The spatial services.</value>
        public ISpatialReferenceServices SpatialServices { get; }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is listening.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is listening; otherwise, <c>false</c>.
        /// </value>
        public bool IsListening => _geolocationManager.IsListening;

        /// <summary>
        /// Occurs when [is listening changed].
        /// </summary>
        public event EventHandler IsListeningChanged
        {
            // Unlike PositionChanged, these events are forwarded directly, so handlers are
            // attached to the wrapped manager and the sender they see is the wrapped instance, not
            // this decorator.
            add => _geolocationManager.IsListeningChanged += value;
            remove => _geolocationManager.IsListeningChanged -= value;
        }

        /// <summary>
        /// Gets the last received position.
        /// </summary>
        /// <value>
        /// The last received position.
        /// </value>
        public GnssPosition LastReceivedPosition => _geolocationManager.LastReceivedPosition;

        /// <summary>
        /// Gets the name of the provider.
        /// </summary>
        /// <value>
        /// The name of the provider.
        /// </value>
        public string ProviderName => _geolocationManager.ProviderName;

        /// <summary>
        /// Asynchronously gets the last known location, if available. This location may be old.
        /// </summary>
        /// <returns></returns>
        public Task<GnssPosition> GetLastKnownLocationAsync()
        {
            // Positions returned here, and by LastReceivedPosition, come straight from the wrapped
            // manager and are not converted by this decorator.
            return _geolocationManager.GetLastKnownLocationAsync();
        }

        /// <summary>
        /// Asynchronously gets the current device position.
        /// </summary>
        /// <param name="timeout">
        /// Getting the position can take a considerable amount of time depending on signal. This
        /// value indicates how long to wait until a position is found.
        /// </param>
        /// <param name="token">
        /// Cancellation token to cancel the request.
        /// </param>
        /// <returns>
        /// The current position of the device.
        /// </returns>
        /// <exception cref="PositionUnavailableException">PositionUnavailableException</exception>
        public Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = default(TimeSpan?), CancellationToken? token = null)
        {
            return _geolocationManager.GetPositionAsync(timeout, token);
        }

        /// <summary>
        /// Occurs when a position has been received and transformed.
        /// </summary>
        public event EventHandler<GnssPositionReceivedEventArgs> PositionChanged;

        /// <summary>
        /// Asynchronously begins listening for position changes.
        /// </summary>
        /// <param name="minimumTime">The minimum time.</param>
        /// <param name="minimumDistance">The minimum distance.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken = null)
        {
            // Positions delivered through PositionChanged after this call are converted by this
            // decorator.
            return _geolocationManager.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);
        }

        /// <summary>
        /// Asynchronously stops listening for location changes.
        /// </summary>
        /// <returns></returns>
        public Task<bool> StopListeningAsync()
        {
            return _geolocationManager.StopListeningAsync();
        }

        /// <summary>
        /// Gets the current provider.
        /// </summary>
        public IGeoLocator CurrentProvider => _geolocationManager.CurrentProvider;

        /// <summary>
        /// Gets or sets whether the user has deliberately disconnect the GPS hardware
        /// </summary>
        public bool IsUserDisconnect
        {
            get => _geolocationManager.IsUserDisconnect;
            set => _geolocationManager.IsUserDisconnect = value;
        }

        /// <summary>
        /// Gets the last detected providers.
        /// </summary>
        public IReadOnlyList<IGeoLocator> LastDetectedProviders => _geolocationManager.LastDetectedProviders;

        /// <summary>
        /// Event fires when CurrentGeoLocator is changed
        /// </summary>
        public event EventHandler CurrentProviderChanged
        {
            add => _geolocationManager.CurrentProviderChanged += value;
            remove => _geolocationManager.CurrentProviderChanged -= value;
        }

        /// <summary>
        /// Async Method for detecting all available Geolocation providers that support geosptial operations.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        public Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken)
        {
            return _geolocationManager.DetectAvailableProviders(cancellationToken);
        }

        /// <summary>
        /// Enables the provider.
        /// </summary>
        /// <param name="locator">The locator.</param>
        /// <returns></returns>
        public Task EnableProvider(IGeoLocator locator)
        {
            return _geolocationManager.EnableProvider(locator);
        }

        /// <summary>
        /// Event fires when a new GeoLocator is detected
        /// </summary>
        public event EventHandler<ProviderEventArgs> ProviderDetected
        {
            add => _geolocationManager.ProviderDetected += value;
            remove => _geolocationManager.ProviderDetected -= value;
        }

        /// <summary>
        /// Occurs when [provider removed].
        /// </summary>
        public event EventHandler<ProviderEventArgs> ProviderRemoved
        {
            add => _geolocationManager.ProviderRemoved += value;
            remove => _geolocationManager.ProviderRemoved -= value;
        }

        /// <summary>
        /// Occurs when a provider's state changes.
        /// </summary>
        public event EventHandler<ProviderEventArgs> ProviderUpdated
        {
            add => _geolocationManager.ProviderUpdated += value;
            remove => _geolocationManager.ProviderUpdated -= value;
        }

        /// <summary>
        /// Interface for an Async method for initiating a terrestrial capture session
        /// </summary>
        /// <returns>
        /// IGeoCaptureSession
        /// </returns>
        public Task<IGeoLocationSession> StartCaptureSession()
        {
            return _geolocationManager.StartCaptureSession();
        }

        /// <summary>
        /// Interface for an Async method for initiating a navigation session
        /// </summary>
        /// <returns>
        /// IGeoNavigationSession
        /// </returns>
        public Task<IGeoLocationSession> StartNavigationSession()
        {
            return _geolocationManager.StartNavigationSession();
        }

        #endregion IGeolocationManager Members

        /// <summary>
        /// Raised from the position handler, before PositionChanged fires for the same position.
        /// </summary>
        public event EventHandler<SpatialTransformationFailedEventArgs> TransformFailed;

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the subscription is released; the wrapped manager is not disposed here and
                // remains owned by whoever created it.
                _geolocationManager.PositionChanged -= OnPositionChanged;
            }
        }
    }
}
