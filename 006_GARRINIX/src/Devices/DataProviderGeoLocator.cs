/*
 * Supplies GNSS positions from one serial port by lazily building a data provider and feeding its
 * raw data through an NmeaProcessor, whose positions are published through the base class's
 * SetCurrentPosition. A single-entry semaphore guards creation and disposal so only one provider
 * and processor pair exists at a time. StartListeningAsync creates and enables the provider,
 * StopListeningAsync disables and disposes it, and GetPositionAsync creates it if needed, waits
 * for the next PositionChanged event and tears it down again if it was not already enabled.
 * IsListening follows the provider's IsEnabled through its IsEnabledChanged event.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Positioning;

namespace GARRINIX.Devices;

public sealed class DataProviderGeoLocator : GeoLocatorBase, IPortInfoGeoLocator
{
    /// <summary>
    /// Called under _lock each time a new provider is needed.
    /// </summary>
    private readonly Func<CancellationToken, Task<IGnssDataProvider>> _dataProviderBuilder;
    private readonly ILogger _logger;
    /// <summary>
    /// Assigned together with _dataProvider in TryGetProvider and cleared together with it in
    /// DisposeProvider.
    /// </summary>
    private NmeaProcessor? _activeNmeaProcessor;
    private IGnssDataProvider? _dataProvider;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public DataProviderGeoLocator(
        SerialPortInfo portInfo,
        ILogger logger,
        Func<CancellationToken, Task<IGnssDataProvider>> dataProviderBuilder)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dataProviderBuilder = dataProviderBuilder;
        PortInfo = portInfo;
    }

    public IGnssDataProvider? DataProvider
    {
        get => _dataProvider;
        // Moves the IsEnabledChanged subscription from the old provider to the new one, so the old
        // instance no longer drives IsListening, then refreshes IsListening; assigning the same
        // instance does nothing.
        private set
        {
            if (ReferenceEquals(_dataProvider, value))
            {
                return;
            }

            if (_dataProvider != null)
            {
                _dataProvider.IsEnabledChanged -= WhenDataProviderIsEnabledChanges;
            }

            _dataProvider = value;

            if (_dataProvider != null)
            {
                _dataProvider.IsEnabledChanged += WhenDataProviderIsEnabledChanges;
            }

            UpdateIsListening();
        }
    }

    public INmeaProcessor? NmeaProcessor => _activeNmeaProcessor;

    public SerialPortInfo PortInfo { get; }

    /// <summary>
    /// Falls back to the port name when the port has no display name.
    /// </summary>
    public override string ProviderName => PortInfo.DisplayName ?? PortInfo.PortName;

    public override async Task<GnssPosition?> GetPositionAsync(
        TimeSpan? timeout = default,
        CancellationToken? cancellationToken = default)
    {
        // This creates the provider if needed, and it is enabled below when not already enabled.
        // Without a timeout or token, the wait lasts until a position event fires.
        var isConnected = await TryGetProvider(true).ConfigureAwait(false);
        if (isConnected == null)
            return null;
        // Records whether the provider was already running, so the finally block only stops a
        // provider this call enabled.
        var wasEnabled = isConnected.IsEnabled;

        // connection isn't enabled, lets return a reply when we receive the next position
        var completion = new TaskCompletionSource<GnssPosition>();
        // A local function, so the same delegate can be added to and removed from PositionChanged.
        void PositionReceived(object? sender, GnssPositionReceivedEventArgs e) => completion.TrySetResult(e.Position!);

        try
        {
            using var disposables = new CompositeDisposable();
            // With a timeout, the timer and the caller's token are linked so either one cancels
            // the wait; without one, only the caller's token can. Cancellation surfaces from the
            // await as a TaskCanceledException, and every registration is disposed when the call
            // ends.
            if (timeout.HasValue)
            {
                var timeoutSource = new CancellationTokenSource(timeout.Value);
                disposables.Add(timeoutSource);
                var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken ?? CancellationToken.None, timeoutSource.Token);
                disposables.Add(tokenSource);
                disposables.Add(tokenSource.Token.Register(() => completion.TrySetCanceled()));
            }
            else if (cancellationToken.HasValue)
            {
                disposables.Add(cancellationToken.Value.Register(() => completion.TrySetCanceled()));
            }
            // Subscribed before enabling, so the first position from a newly enabled provider is
            // not missed.
            PositionChanged += PositionReceived;
            if (!wasEnabled) await isConnected.Enable(cancellationToken).ConfigureAwait(false);
            return await completion.Task;
        }
        finally
        {
            PositionChanged -= PositionReceived;
            // When the provider was not enabled on entry, stopping also disposes it; a listener
            // that was already running stays active.
            if (!wasEnabled) await StopListeningAsync().ConfigureAwait(false);
        }
    }

    public override async Task<bool> StartListeningAsync(
        TimeSpan minimumTime,
        double minimumDistance,
        CancellationToken? cancellationToken = default)
    {
        try
        {
            var dataProvider = await TryGetProvider(true, cancellationToken).ConfigureAwait(false);
            if (dataProvider == null) throw new GeoLocationsUnavailableException();
            await dataProvider.Enable(cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            // IsListening is refreshed even when creation or Enable threw.
            UpdateIsListening();
        }
    }

    public override async Task<bool> StopListeningAsync()
    {
        // Passing false avoids building a provider just to stop it; when none exists there is
        // nothing to do.
        var dataProvider = await TryGetProvider(false).ConfigureAwait(false);
        if (dataProvider == null) return true;
        await dataProvider.Disable().ConfigureAwait(false);
        await DisposeProvider().ConfigureAwait(false);
        return true;
    }

    private async Task DisposeProvider()
    {
        await _lock.WaitAsync().ConfigureAwait(false);

        try
        {
            if (DataProvider != null)
            {
                await DataProvider.DisposeAsync().ConfigureAwait(false);
            }

            if (_activeNmeaProcessor != null)
            {
                _activeNmeaProcessor.GnssPositionReceived -= WhenPositionReceived;
                await _activeNmeaProcessor.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch
        {
        }
        finally
        {
            // Both fields are cleared even if disposal threw; setting DataProvider to null also
            // detaches IsEnabledChanged and sets IsListening to false.
            DataProvider = null;
            _activeNmeaProcessor = null;
            _lock.Release();
        }
    }

    private async Task<IGnssDataProvider?> TryGetProvider(bool create, CancellationToken? cancellationToken = default)
    {
        await _lock.WaitAsync().ConfigureAwait(false);

        IGnssDataProvider? provider = null;
        try
        {
            // An existing provider is reused whatever create is.
            if (DataProvider != null) return DataProvider;
            if (!create) return null;

            //create a new nmeaprocessor and data provider
            provider = await _dataProviderBuilder(cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
            var nmeaProcessor = new NmeaProcessor(_logger);
            // The lambda captures this local processor, so raw data always reaches the processor
            // created alongside this provider.
            provider.DataReceived += (_, args) => { nmeaProcessor.ProcessRawNmeaData(args); };
            nmeaProcessor.GnssPositionReceived += WhenPositionReceived;
            DataProvider = provider;
            _activeNmeaProcessor = nmeaProcessor;
            return DataProvider;
        }
        catch
        {
            // If the builder or the wiring fails, a partly built provider is disposed before the
            // exception is rethrown.
            if (provider != null) await provider.TryDisposeAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    private void UpdateIsListening()
    {
        IsListening = DataProvider?.IsEnabled ?? false;
    }

    private void WhenDataProviderIsEnabledChanges(object? sender, EventArgs e)
    {
        UpdateIsListening();
    }

    private void WhenPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
    {
        if (e.Position is { } position)
        {
            // Stamps this locator's provider name only when the processor left it unset, then
            // hands the event to the base class.
            position.PositionProviderName ??= ProviderName;
        }

        SetCurrentPosition(e);
    }
}
