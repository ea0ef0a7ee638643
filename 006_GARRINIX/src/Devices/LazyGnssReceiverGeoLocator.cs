/*
 * Defers choosing a position source for a serial port until one is needed. The first request gets
 * a data provider from the factory and asks the receiver host to detect a receiver type, with
 * ProviderName as the hint. A found receiver is wrapped in GnssReceiverGeoLocator; otherwise a
 * DataProviderGeoLocator for the same port is used. The inner locator's position and listening
 * events feed this instance, and a successful StopListeningAsync disposes the inner locator so the
 * next request detects again. One semaphore slot serializes creating and clearing the inner
 * locator.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Positioning;

namespace GARRINIX.Devices
{
    public sealed class LazyGnssReceiverGeoLocator : GeoLocatorBase, IPortInfoGeoLocator, IGnssReceiverGeoLocator, INmeaGeoLocator
    {
        private readonly Func<CancellationToken, Task<IGnssDataProvider>> _dataProvider;
        private readonly IGnssReceiverHost _receiverHost;
        private readonly ILogger _logger;

        /// <summary>
        /// Null until first created, and null again after disposal.
        /// </summary>
        private IGeoLocator _locator;

        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public LazyGnssReceiverGeoLocator(
            SerialPortInfo portInfo,
            IGnssReceiverHost receiverHost,
            ILogger logger,
            Func<CancellationToken, Task<IGnssDataProvider>> dataProvider)
        {
            _receiverHost = receiverHost ?? throw new ArgumentNullException(nameof(receiverHost));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _dataProvider = dataProvider;
            PortInfo = portInfo;
        }

        /// <summary>
        /// Null while no inner locator exists, or when the inner locator is the data-provider
        /// fallback.
        /// </summary>
        public IGnssReceiver Receiver => (_locator as GnssReceiverGeoLocator)?.Receiver;

        public IGnssDataProvider DataProvider => (_locator as INmeaGeoLocator)?.DataProvider;

        public INmeaProcessor NmeaProcessor => (_locator as INmeaGeoLocator)?.NmeaProcessor;

        public SerialPortInfo PortInfo { get; }

        /// <summary>
        /// The name is DisplayName, then the inner locator's name, then PortName. During detection
        /// no inner locator exists yet, so the hint is DisplayName or PortName: a port named "COM5"
        /// with no display name gives the hint "com5", which puts UbloxReceiver first.
        /// </summary>
        public override string ProviderName => PortInfo.DisplayName ?? _locator?.ProviderName ?? PortInfo.PortName;

        public override async Task<GnssPosition> GetPositionAsync(
            TimeSpan? timeout = null,
            CancellationToken? cancellationToken = null)
        {
            var locator = await TryGetReceiver(
                create: true,
                cancellationToken).ConfigureAwait(false)
                          ?? throw new GeoLocationsUnavailableException();

            return await locator.GetPositionAsync(timeout, cancellationToken).ConfigureAwait(false);
        }

        public override async Task<bool> StartListeningAsync(
            TimeSpan minimumTime,
            double minimumDistance,
            CancellationToken? cancellationToken = null)
        {
            try
            {
                var locator = await TryGetReceiver(create: true, cancellationToken).ConfigureAwait(false)
                              ?? throw new GeoLocationsUnavailableException();

                return await locator.StartListeningAsync(minimumTime, minimumDistance, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Runs even when creating or starting throws, keeping IsListening in step with the
                // inner locator.
                UpdateIsListening();
            }
        }

        public override async Task<bool> StopListeningAsync()
        {
            try
            {
                // Stopping never creates a locator; with none there is nothing to stop.
                var locator = await TryGetReceiver(create: false).ConfigureAwait(false);

                if (locator == null) return true;

                var stopped = await locator.StopListeningAsync().ConfigureAwait(false);

                if (stopped)
                {
                    // Dropping the inner locator means the next start or position request runs
                    // detection again.
                    await DisposeReceiver().ConfigureAwait(false);
                    return true;
                }
                return false;
            }
            finally
            {
                UpdateIsListening();
            }
        }

        private async Task DisposeReceiver()
        {
            await _lock.WaitAsync().ConfigureAwait(false);

            try
            {
                if (_locator == null) return;

                _locator.PositionChanged -= WhenPositionReceived;
                _locator.IsListeningChanged -= WhenIsListeningChanged;
                await _locator.TryDisposeAsync().ConfigureAwait(false);
                // Runs before _locator is cleared, so it still reads the inner locator; the
                // caller's finally then sets IsListening to false.
                UpdateIsListening();
            }
            catch (Exception e)
            {
                // Disposal failures are logged and swallowed; the finally still clears the locator
                // and frees the lock.
                _logger.Warn("Failed to dispose GeoLocator", e);
            }
            finally
            {
                _locator = null;
                _lock.Release();
            }
        }

        private void UpdateIsListening()
        {
            IsListening = _locator?.IsListening ?? false;
        }

        private void WhenIsListeningChanged(object sender, EventArgs e)
        {
            UpdateIsListening();
        }

        private async Task<IGeoLocator> TryGetReceiver(bool create, CancellationToken? cancellationToken = null)
        {
            await _lock.WaitAsync().ConfigureAwait(false);

            IGnssDataProvider provider = null;

            try
            {
                if (_locator != null) 
                    return _locator;

                if (!create) 
                    return null;

                // With no caller token, the factory gets CancellationToken.None.
                provider = await _dataProvider(cancellationToken ?? CancellationToken.None).ConfigureAwait(false);

                try
                {
                    // leaveEnabled true keeps the provider on and makes a found receiver the
                    // host's Current receiver.
                    var receiver = await _receiverHost.DetectReceiverType(
                        provider, true, ProviderName, cancellationToken).ConfigureAwait(false);

                    if (receiver != null)
                        return BuildAndStoreGeoLocator(new GnssReceiverGeoLocator(receiver));

                    // With no receiver found, or when detection throws, the provider is disposed
                    // and the fallback locator below is built, unless cancellation was requested.
                    await provider.DisposeAsync().ConfigureAwait(false);
                }
                catch
                {
                    await provider.DisposeAsync().ConfigureAwait(false);
                }

                cancellationToken?.ThrowIfCancellationRequested();

                // The fallback receives the factory rather than the disposed provider.
                return BuildAndStoreGeoLocator(
                    new DataProviderGeoLocator(PortInfo, _logger, t => _dataProvider(t)));
            }
            catch
            {
                // Covers a failing factory or a cancellation; any provider is disposed again
                // before the exception is rethrown.
                if (provider != null) 
                    await provider.TryDisposeAsync().ConfigureAwait(false);

                throw;
            }
            finally
            {
                _lock.Release();
            }
        }

        private void WhenPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            // Fills in the provider name only when the position has none.
            if (e.Position != null)
                e.Position.PositionProviderName ??= ProviderName;

            SetCurrentPosition(e);
        }

        private IGeoLocator BuildAndStoreGeoLocator(IGeoLocator l)
        {
            // Called under the lock from TryGetReceiver; handlers are attached before the locator
            // is stored.
            l.PositionChanged += WhenPositionReceived;
            l.IsListeningChanged += WhenIsListeningChanged;

            _locator = l;
            UpdateIsListening();
            return l;
        }
    }
}
