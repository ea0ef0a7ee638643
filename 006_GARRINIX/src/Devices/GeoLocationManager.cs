/*
 * Fronts whichever IGeoLocator is selected as CurrentProvider and forwards position queries and
 * start/stop calls to it. The manager re-raises the provider's PositionChanged events as its own
 * and mirrors its IsListening state. Replacing the provider moves the event subscriptions to the
 * new provider, so only the current one feeds the manager. A provider must be selected, through
 * EnableProvider or the protected setter, before listening can start. Provider discovery builds a
 * fresh ProviderCollection per call and keys entries by port device id or provider name. Adding or
 * removing entries raises the detected, updated and removed events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Positioning;

namespace GARRINIX.Devices;

/// <inheritdoc cref="IGeolocationManager" />
public class GeoLocationManager : IGeolocationManager
{
    private IGeoLocator _currentProvider;
    private bool _isListening;
    /// <summary>
    /// Holds the time and distance of the last successful start. Nothing in this class clears it on
    /// stop.
    /// </summary>
    protected (TimeSpan minimumTime, double minimumDistance)? ListenConfig;

    public GeoLocationManager(ILogger logger)
    {
        Logger = logger;
    }

    /// <inheritdoc />
    public ILogger Logger { get; }

    #region Overrides of AsyncDisposable

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await DisposeAsync(true).ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? cancellationToken = null)
    {
        // Forwards directly to the selected provider, so a provider must be selected before
        // calling.
        return CurrentProvider.GetPositionAsync(timeout, cancellationToken);
    }

    #endregion

    #region Implementation of IGeolocator

    /// <inheritdoc />
    public bool IsListening
    {
        get => _isListening;
        private set
        {
            // The event fires only on an actual change, so repeated syncs from UpdateIsListening
            // stay silent.
            if (_isListening == value) return;
            _isListening = value;
            IsListeningChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <inheritdoc />
    public event EventHandler IsListeningChanged;

    /// <inheritdoc />
    public event EventHandler<GnssPositionReceivedEventArgs> PositionChanged;


    /// <inheritdoc />
    public Task<GnssPosition> GetLastKnownLocationAsync()
    {
        return CurrentProvider.GetLastKnownLocationAsync();
    }

    public async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance,
        CancellationToken? cancellationToken = null)
    {
        if (CurrentProvider is null)
            throw new InvalidOperationException("A location provider has not been selected");

        try
        {
            // Whether or not the provider call throws, the finally block resyncs IsListening from
            // the provider.
            var result = await CurrentProvider.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);
            if (result)
                ListenConfig = (minimumTime, minimumDistance);
            // Reset on every start that returns without throwing, even when the provider reports
            // false.
            IsUserDisconnect = false;
            return result;
        }
        finally
        {
            UpdateIsListening();
        }
    }

    /// <inheritdoc />
    public async Task<bool> StopListeningAsync()
    {
        try
        {
            if (CurrentProvider is null)
                return true;
            var result = await CurrentProvider.StopListeningAsync();
            if (result)
            {
                // After a successful stop, a position event with a null position is raised so
                // subscribers can clear their displayed fix.
                RaisePositionChanged(new GnssPositionReceivedEventArgs(null));
            }

            return result;
        }
        finally
        {
            UpdateIsListening();
        }
    }

    /// <inheritdoc />
    public string ProviderName => CurrentProvider?.ProviderName;

    /// <inheritdoc />
    public GnssPosition LastReceivedPosition => CurrentProvider?.LastReceivedPosition;

    #endregion

    #region Implementation of IGpsManager

    /// <inheritdoc />
    public IGeoLocator CurrentProvider
    {
        get => _currentProvider;
        protected set
        {
            // Moves the event subscriptions from the old provider to the new one, then announces
            // the change and resyncs IsListening. Setting null unsubscribes and leaves IsListening
            // false.
            if (_currentProvider != value)
            {
                if (_currentProvider is not null)
                {
                    _currentProvider.PositionChanged -= OnCurrentProviderPositionChanged;
                    _currentProvider.IsListeningChanged -= OnCurrentProviderListeningChanged;
                }

                _currentProvider = value;
                if (_currentProvider is not null)
                {
                    _currentProvider.PositionChanged += OnCurrentProviderPositionChanged;
                    _currentProvider.IsListeningChanged += OnCurrentProviderListeningChanged;                 
                }

                RaiseCurrentProviderChanged();
                UpdateIsListening();
            }
        }
    }

    private void UpdateIsListening()
    {
        // A missing provider counts as not listening.
        IsListening = CurrentProvider?.IsListening ?? false;
    }

    private void OnCurrentProviderListeningChanged(object sender, EventArgs e)
    {
        UpdateIsListening();
    }

    #endregion

    #region Implementation of IGpsProviderManager

    /// <inheritdoc />
    public async Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken)
    {
        Logger.Info("Detecting available GNSS location providers");

        // A new collection per call means the result holds only providers found in this run; the
        // list is also kept in LastDetectedProviders.
        var collection = new ProviderCollection(this);
        await DetectAvailableProviders(collection, cancellationToken);
        var list = collection.DetectedProviders.ToList();
        LastDetectedProviders = list;
        return list;
    }

    /// <inheritdoc />
    public IReadOnlyList<IGeoLocator> LastDetectedProviders { get; private set; }

    /// <inheritdoc />
    public virtual async Task EnableProvider(IGeoLocator locator)
    {
        // Stops the previous provider only when it differs from the new one and is still
        // listening. The new provider is selected but not started.
        if (CurrentProvider is not null && !ReferenceEquals(CurrentProvider, locator) && CurrentProvider.IsListening)
        {
            Logger.Warn("Previous provider (" + CurrentProvider.ProviderName + ") was enabled when " +
                        locator?.ProviderName + " was set to current");
            await CurrentProvider.StopListeningAsync().ConfigureAwait(false);
        }

        CurrentProvider = locator;
    }

    /// <inheritdoc />
    public event EventHandler CurrentProviderChanged;

    /// <inheritdoc />
    public event EventHandler<ProviderEventArgs> ProviderDetected;

    /// <inheritdoc />
    public event EventHandler<ProviderEventArgs> ProviderUpdated;

    /// <inheritdoc />
    public event EventHandler<ProviderEventArgs> ProviderRemoved;

    #endregion

    #region Overrides of GeoLocationManager

    public bool IsUserDisconnect { get; set; }
    /// <inheritdoc />
    public virtual async Task<IGeoLocationSession> StartCaptureSession()
    {
        if (CurrentProvider is IGeoLocationSessionProvider sessionProvider)
            return await sessionProvider.StartCaptureSession().ConfigureAwait(false);
        // Providers without their own session support get a session that passes through to this
        // manager.
        return new PassthroughGeoLocationSession(this);
    }

    /// <inheritdoc />
    public virtual async Task<IGeoLocationSession> StartNavigationSession()
    {
        if (CurrentProvider is IGeoLocationSessionProvider sessionProvider)
            return await sessionProvider.StartNavigationSession().ConfigureAwait(false);
        return new PassthroughGeoLocationSession(this);
    }

    protected virtual Task DetectAvailableProviders(ProviderCollection providerCollection,
        CancellationToken cancellationToken)
    {
        // The base detection only reports the current provider; subclasses override this to add
        // real discovery.
        if (CurrentProvider is not null)
        {
            providerCollection.AddProvider(CurrentProvider);
        }

        return Task.CompletedTask;
    }


    #endregion

    #region IAsyncDisposable Members

    /// <summary>
    /// Disposal only stops listening; the provider itself is not disposed here.
    /// </summary>
    protected virtual async ValueTask DisposeAsync(bool disposing)
    {
        if (disposing)
            await StopListeningAsync().ConfigureAwait(false);
    }

    #endregion

    #region Events

    protected virtual void RaiseCurrentProviderChanged()
    {
        CurrentProviderChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void RaisePositionChanged(GnssPositionReceivedEventArgs e)
    {
        PositionChanged?.Invoke(this, e);
    }

    private void OnCurrentProviderPositionChanged(object sender, GnssPositionReceivedEventArgs e)
    {
        if (e.Position is not null)
        {
            // Fills in a missing provider name on the shared position object. A differing name is
            // replaced only when the manager's name is longer; for example, "GPS" becomes "GPS
            // (BT)", while "GPS (BT)" stays when the manager reports "GPS".
            if (e.Position.PositionProviderName is null)
            {
                e.Position.PositionProviderName = ProviderName;
            }
            else if (e.Position.PositionProviderName != ProviderName)
            {
                if (ProviderName?.Length > e.Position.PositionProviderName.Length)
                {
                    e.Position.PositionProviderName = ProviderName;
                }
            }
        }

        RaisePositionChanged(e);
    }

    private void RaiseProviderDetected(ProviderEventArgs e)
    {
        ProviderDetected?.Invoke(this, e);
    }

    private void RaiseProviderRemoved(ProviderEventArgs e)
    {
        ProviderRemoved?.Invoke(this, e);
    }

    private void RaiseProviderUpdated(ProviderEventArgs e)
    {
        ProviderUpdated?.Invoke(this, e);
    }

    #endregion

    protected sealed class ProviderCollection
    {
        private readonly GeoLocationManager _geoLocationManager;

        private readonly ConcurrentDictionary<string, IGeoLocator> _providers =
            new ConcurrentDictionary<string, IGeoLocator>();

        public ProviderCollection(GeoLocationManager geoLocationManager)
        {
            _geoLocationManager = geoLocationManager;
        }

        public IEnumerable<IGeoLocator> DetectedProviders => _providers.Values;

        public void AddProvider(IGeoLocator geoLocator)
        {
            var key = GetKey(geoLocator);
            var updated = false;
            var existed = false;
            // The update callback runs only when the key exists. Re-adding the same instance
            // raises nothing. A different instance under the same key raises ProviderUpdated, and
            // a new key raises ProviderDetected.
            _providers.AddOrUpdate(key, geoLocator, (_, locator) =>
            {
                existed = true;
                updated = !ReferenceEquals(locator, geoLocator);
                return geoLocator;
            });

            if (updated)
            {
                _geoLocationManager.RaiseProviderUpdated(new ProviderEventArgs(geoLocator));
            }
            else if (!existed)
            {
                _geoLocationManager.RaiseProviderDetected(new ProviderEventArgs(geoLocator));
            }
        }

        public void RemoveProvider(IGeoLocator geoLocator)
        {
            var key = GetKey(geoLocator);
            if (_providers.TryRemove(key, out _))
            {
                _geoLocationManager.RaiseProviderRemoved(new ProviderEventArgs(geoLocator));
            }
        }

        private string GetKey(IGeoLocator geoLocator)
        {
            // Port-backed locators are keyed by device id. For example, EssentialsGeoLocator uses
            // its type name, and other locators use their provider name.
            if (geoLocator is IPortInfoGeoLocator tandemLocator)
                return tandemLocator.PortInfo.DeviceId;
            return geoLocator.ProviderName;
        }
    }
}
