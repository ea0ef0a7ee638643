using System.Reactive.Subjects;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;

namespace Galsanex;

/// <summary>
/// Decorates a geolocation manager so that its <see cref="LastReceivedPosition"/> and the sessions started
/// through it report the positions received from the decorated manager. A newly started session first
/// replays the last received position while the decorated manager still reports it.
/// </summary>
[Decorator(typeof(IGeolocationManager))]
public sealed class CorrectedPositionSessionDecorator
    : IGeolocationManager, IGeoLocationSessionProvider, IDisposable
{
    #region Fields

    /// <summary>
    /// Publishes every position a session is to report.
    /// </summary>
    private readonly Subject<GnssPosition?> _correctedPositions = new();

    /// <summary>
    /// Null when the decorator is built through the private constructor alone, in which case errors
    /// from sessions are not logged.
    /// </summary>
    private readonly ILogger? _logger;

    /// <summary>
    /// Written by the position handler and read by whichever thread starts a session, so volatile
    /// keeps that read from returning a stale position.
    /// </summary>
    private volatile GnssPosition? _lastCorrectedPosition;

    private IGeolocationManager _decoratee;

    #endregion

    #region Constructors

    private CorrectedPositionSessionDecorator(IGeolocationManager decoratee)
    {
        SetDecoratee(decoratee);
    }

    /// <inheritdoc cref="CorrectedPositionSessionDecorator(IGeolocationManager)"/>
    /// <param name="loggerFactory">The logger factory used to create a logger for this decorator.</param>
    public CorrectedPositionSessionDecorator(
        IGeolocationManager geolocationManager, ILoggerFactory loggerFactory)
        : this(geolocationManager)
    {
        _logger = (loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory)))
            .CreateLogger<CorrectedPositionSessionDecorator>();

        // Only this constructor subscribes to the decorated manager, so an instance built through
        // the private constructor alone never stores or publishes positions.
        geolocationManager.PositionChanged += OnCorrectedPositionChanged;
        geolocationManager.CurrentProviderChanged += OnCurrentProviderChanged;
    }

    #endregion

    #region IDisposable Members

    /// <inheritdoc/>
    public void Dispose()
    {
        // Unsubscribe before tearing down the subject so no new position is published into it; a
        // position already in flight reaches the ObjectDisposedException catch in the handler.
        _decoratee.PositionChanged -= OnCorrectedPositionChanged;
        _decoratee.CurrentProviderChanged -= OnCurrentProviderChanged;

        // Completing first releases every session's subscription before the subject is disposed.
        _correctedPositions.OnCompleted();
        _correctedPositions.Dispose();
    }

    #endregion

    #region Public API Methods

    /// <summary>
    /// Starts the capture session of the decorated geolocator. The session publishes the corrected
    /// positions. The first published position of a new session is the most recent corrected position
    /// while the decorated geolocator still reports it.
    /// </summary>
    public async Task<IGeoLocationSession> StartCaptureSession()
    {
        var platformSession = await _decoratee.TryStartCaptureSession().ConfigureAwait(false);
        // Each session gets its own BehaviorSubject seeded with the replay position and listens to
        // the shared subject for later positions.
        return new CorrectedPositionSession(platformSession, _correctedPositions, InitialPosition());
    }

    /// <summary>
    /// Starts the navigation session of the decorated geolocator. The session publishes the corrected
    /// positions. The first published position of a new session is the most recent corrected position
    /// while the decorated geolocator still reports it.
    /// </summary>
    public async Task<IGeoLocationSession> StartNavigationSession()
    {
        var platformSession = await _decoratee.TryStartNavigationSession().ConfigureAwait(false);
        return new CorrectedPositionSession(platformSession, _correctedPositions, InitialPosition());
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Stores the received position and publishes it to every running session.
    /// </summary>
    private void OnCorrectedPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
    {
        var position = e.Position;

        // Store the position so sessions started afterwards can provide the corrected position, then
        // publish it to every running session.
        _lastCorrectedPosition = position;

        try
        {
            // Runs every session's handler synchronously on the thread raising the event. An
            // exception from a session is logged here rather than thrown back into the decorated
            // manager's event.
            _correctedPositions.OnNext(position);
        }
        catch (ObjectDisposedException)
        {
            // The provider is shutting down and the running sessions were already disposed.
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "A capture session failed to handle a position");
        }
    }

    /// <summary>
    /// Forgets the corrected position when the current provider is changed, so the position received for
    /// the previous provider is not replayed to new sessions.
    /// </summary>
    private void OnCurrentProviderChanged(object? sender, EventArgs e)
    {
        // Until the next position arrives, LastReceivedPosition and new sessions report null even
        // though the decorated manager may still hold an older position.
        _lastCorrectedPosition = null;
    }

    #endregion

    #region Private Methods

    private void SetDecoratee(IGeolocationManager decoratee)
    {
        _decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));
    }

    /// <summary>
    /// Returns the most recent corrected position when it is still the very position the decorated
    /// geolocator last received; otherwise <see langword="null"/>.
    /// </summary>
    private GnssPosition? InitialPosition()
    {
        // Read the volatile field once so the null check and the comparison see the same instance.
        var position = _lastCorrectedPosition;
        // Reference equality rather than value equality: if the decorated manager has since moved
        // on to another position object, or reset its own to null, nothing is replayed.
        if (position is null || !ReferenceEquals(position, _decoratee.LastReceivedPosition))
            return null;

        return position;
    }

    #endregion

    #region IGeolocationManager Members

    /// <inheritdoc/>
    public Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken)
    {
        return _decoratee.DetectAvailableProviders(cancellationToken);
    }

    /// <inheritdoc/>
    public Task EnableProvider(IGeoLocator locator)
    {
        return _decoratee.EnableProvider(locator);
    }

    /// <inheritdoc/>
    public IGeoLocator? CurrentProvider => _decoratee.CurrentProvider;

    /// <inheritdoc/>
    public bool IsUserDisconnect { get => _decoratee.IsUserDisconnect; set => _decoratee.IsUserDisconnect = value; }

    /// <inheritdoc/>
    public IReadOnlyList<IGeoLocator> LastDetectedProviders => _decoratee.LastDetectedProviders;

    /// <inheritdoc/>
    public event EventHandler? CurrentProviderChanged
    {
        add => _decoratee.CurrentProviderChanged += value;
        remove => _decoratee.CurrentProviderChanged -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs>? ProviderDetected
    {
        add => _decoratee.ProviderDetected += value;
        remove => _decoratee.ProviderDetected -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs>? ProviderRemoved
    {
        add => _decoratee.ProviderRemoved += value;
        remove => _decoratee.ProviderRemoved -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<ProviderEventArgs>? ProviderUpdated
    {
        add => _decoratee.ProviderUpdated += value;
        remove => _decoratee.ProviderUpdated -= value;
    }

    #endregion

    #region IGeoLocator Members

    /// <inheritdoc/>
    public Task<GnssPosition?> GetLastKnownLocationAsync() =>
        _decoratee.GetLastKnownLocationAsync();

    /// <inheritdoc/>
    public Task<GnssPosition?> GetPositionAsync(TimeSpan? timeout, CancellationToken? cancellationToken) =>
        _decoratee.GetPositionAsync(timeout, cancellationToken);

    /// <inheritdoc/>
    public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken) =>
        _decoratee.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);

    /// <inheritdoc/>
    public Task<bool> StopListeningAsync() =>
        _decoratee.StopListeningAsync();

    /// <inheritdoc/>
    public bool IsListening => _decoratee.IsListening;

    /// <summary>
    /// The most recent corrected position, or <see langword="null"/> while the decorated geolocator has
    /// not received a position.
    /// </summary>
    public GnssPosition? LastReceivedPosition =>
        _decoratee.LastReceivedPosition is not null ? _lastCorrectedPosition : null;

    /// <inheritdoc/>
    public string? ProviderName => _decoratee.ProviderName;

    /// <inheritdoc/>
    public event EventHandler? IsListeningChanged
    {
        add => _decoratee.IsListeningChanged += value;
        remove => _decoratee.IsListeningChanged -= value;
    }

    /// <inheritdoc/>
    public event EventHandler<GnssPositionReceivedEventArgs>? PositionChanged
    {
        add => _decoratee.PositionChanged += value;
        remove => _decoratee.PositionChanged -= value;
    }

    #endregion

    #region Capture Session

    /// <summary>
    /// Publishes the corrected positions reported by the decorator while the platform session runs.
    /// </summary>
    private sealed class CorrectedPositionSession : IGeoLocationSession
    {
        /// <summary>
        /// Null when no platform session was started; corrected positions are still relayed.
        /// </summary>
        private readonly IGeoLocationSession? _platformSession;
        private readonly BehaviorSubject<GnssPosition?> _positions;
        private readonly IDisposable _subscription;
        /// <summary>
        /// 0 while live; set to 1 exactly once by Dispose.
        /// </summary>
        private int _disposed;

        /// <param name="initialPosition">
        /// The most recent corrected position, published first; may be <see langword="null"/>.
        /// </param>
        public CorrectedPositionSession(
            IGeoLocationSession? platformSession,
            IObservable<GnssPosition?> correctedPositions,
            GnssPosition? initialPosition)
        {
            _platformSession = platformSession;
            // A BehaviorSubject hands every new subscriber its current value first: the replay
            // position, null, or the latest relayed position.
            _positions = new BehaviorSubject<GnssPosition?>(initialPosition);
            // Created after _positions because OnCorrectedPosition publishes into it; the shared
            // subject does not replay, so only positions from here on arrive.
            _subscription = correctedPositions.Subscribe(OnCorrectedPosition);
        }

        /// <inheritdoc/>
        public IObservable<GnssPosition?> PositionCaptured => _positions;

        private void OnCorrectedPosition(GnssPosition? position)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;

            try
            {
                _positions.OnNext(position);
            }
            catch (ObjectDisposedException)
            {
                // Disposed between the check and the publish.
            }
        }

        public void Dispose()
        {
            // Only the first caller gets 0 back, so repeated or concurrent calls dispose
            // everything just once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            // Stop the feed first, then the platform session, and the subject last, so nothing is
            // published into a disposed subject except a racing position caught in
            // OnCorrectedPosition.
            _subscription.Dispose();
            _platformSession?.Dispose();
            _positions.Dispose();
        }
    }

    #endregion
}
