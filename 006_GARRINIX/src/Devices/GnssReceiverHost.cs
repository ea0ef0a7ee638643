/*
 * Holds an ordered list of GnssReceiver types and finds the one that matches a data provider. It
 * resolves each type from the service provider and calls Detect in turn until one succeeds or
 * errors out. A detected receiver can become Current; replacing Current moves the Error
 * subscription, disposes the previous receiver and raises CurrentGnssDeviceChanged, and errors
 * from Current are re-raised as ReceiverError. When a hint is supplied, optional case-insensitive
 * device-name patterns per type, together with the type names, reorder the list. Each detection
 * run records its results under the provider's ToString(), readable once through
 * GetDetectionResults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LorroMex;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Ublox;

namespace GARRINIX.Devices
{
    public sealed class GnssReceiverHost : IGnssReceiverHost
    {
        private readonly IAppServiceProvider _appServiceProvider;
        private readonly ILogger _logger;
        private IGnssDataProvider _dataProvider;

        /// <summary>
        /// List order is detection order: front-inserted types are tried before appended ones.
        /// </summary>
        private readonly List<Type> _registeredReceivers = new List<Type>();
        private readonly Dictionary<Type, Regex> _deviceNameHints = new Dictionary<Type, Regex>();

        /// <summary>
        /// Keyed by the provider's ToString(), so providers with equal strings share one entry.
        /// </summary>
        private readonly Dictionary<string, IList<DetectionResult>> _lastDetectionResults =
            new Dictionary<string, IList<DetectionResult>>();

        public GnssReceiverHost(IAppServiceProvider appServiceProvider, ILogger logger)
        {
            _appServiceProvider = appServiceProvider;
            _logger = logger;

            // Hemisphere is inserted at the front and the other two are appended, giving the order
            // Hemisphere, Ublox, NMEA; a later front registration goes before all three.
            RegisterReceiver<HemisphereReceiver>();
            RegisterReceiver<UbloxReceiver>(true);
            RegisterReceiver<NmeaGnssReceiver>(true);
        }

        public void RegisterReceiver<T>(string deviceNameHintRegex = null) where T : GnssReceiver
        {
            var receiver = typeof(T);
            // The hint is stored before the duplicate check, so re-registering a type can change
            // its pattern but not its position.
            RegisterDeviceNameHint(receiver, deviceNameHintRegex);
            if (_registeredReceivers.Contains(receiver)) return;
            if (_registeredReceivers.Any(registered => registered == receiver)) return;

            if (_registeredReceivers.Contains(receiver))
                _registeredReceivers.Remove(receiver);

            // The most recently front-registered type is tried first.
            _registeredReceivers.Insert(0, receiver);
            _logger.DebugFormatted("Registered receiver: '{0}'", receiver);
        }

        public void RegisterReceiver<T>(bool appendToEnd, string deviceNameHintRegex = null) where T : GnssReceiver
        {
            if (!appendToEnd)
            {
                RegisterReceiver<T>(deviceNameHintRegex);
                return;
            }

            var receiver = typeof(T);
            RegisterDeviceNameHint(receiver, deviceNameHintRegex);
            if (_registeredReceivers.Contains(receiver)) return;
            if (_registeredReceivers.Any(registered => registered == receiver)) return;

            if (_registeredReceivers.Contains(receiver))
                _registeredReceivers.Remove(receiver);

            _registeredReceivers.Add(receiver);
            _logger.DebugFormatted("Registered receiver: '{0}' appended", receiver);
        }

        /// <summary>
        /// A device name that matches the pattern puts the receiver type first at detection.
        /// </summary>
        private void RegisterDeviceNameHint(Type receiver, string deviceNameHintRegex)
        {
            // A null pattern keeps any existing one; a non-null one replaces it.
            if (deviceNameHintRegex != null)
                _deviceNameHints[receiver] = new Regex(deviceNameHintRegex, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Detects one given receiver type directly, without the registered list or a hint; on
        /// success the receiver becomes Current and its enabled state is returned.
        /// </summary>
        public async Task<bool> Connect<T>(IGnssDataProvider provider) where T : IGnssReceiver
        {
            // The service provider must return a GnssReceiver for T, or the cast throws.
            var receiver = (GnssReceiver)_appServiceProvider.Get(typeof(T));

            DetectionResult result;
            try
            {
                result = await receiver.Detect(provider);
            }
            catch (Exception e)
            {
                // Cancellation is not logged as an error, but the receiver is still disposed.
                if (!(e is OperationCanceledException))
                    _logger.Error($"Detection for {receiver} failed", e);

                await receiver.DisposeAsync();
                return false;
            }

            if (result == DetectionResult.Success)
            {
                _logger.InfoFormatted("Detected receiver type {0}", receiver);
                await UpdateCurrentReceiver(receiver).ConfigureAwait(false);

                return receiver.IsEnabled;
            }

            _logger.DebugFormatted("Failed to detect required data for {0}", receiver);

            if (result == DetectionResult.ErrorOut)
            {
                _logger.WarnFormatted("Detection errored out on {0}", receiver.ReceiverName);
                await receiver.DisposeAsync();
            }

            return false;
        }

        public async Task<IGnssReceiver> DetectReceiverType(
            IGnssDataProvider provider,
            bool leaveEnabled = false,
            string receiverTypeHint = null,
            CancellationToken? cancellationToken = null)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));

            IGnssReceiver foundReceiver = null;

            var enabled = false;
            // enabled records that this call switched the provider on, so it can be switched off
            // again if nothing is found.
            if (!provider.IsEnabled)
            {
                _logger.Debug($"Enabling {provider} to detect receiver type");

                await provider.Enable(cancellationToken).ConfigureAwait(false);
                cancellationToken?.ThrowIfCancellationRequested();
                enabled = true;
            }

            var providerKey = provider.ToString();

            if (!_lastDetectionResults.ContainsKey(providerKey))
            {
                _lastDetectionResults.Add(providerKey, new List<DetectionResult>());
            }

            var lastDetectionResults = _lastDetectionResults[providerKey];

            // Earlier results for the same provider are dropped, so the list holds only this run's
            // outcomes in try order.
            lastDetectionResults.Clear();

            // Sorting a copy leaves the registration order itself unchanged.
            var registeredReceivers = new List<Type>(_registeredReceivers);

            if (receiverTypeHint != null)
            {
                // Sort registered receivers by using the hint.  Hint may be the device name in Location Services
                // or GNSS provider.  Also remove the common device name '-' and space
                var hintedReceivers = _deviceNameHints.Where(h => h.Value.IsMatch(receiverTypeHint)).Select(h => h.Key).ToList();
                // The pattern matches above used the raw hint. The name test below uses this form,
                // lower-cased with dashes and spaces removed: "U-blox" becomes "ublox", which
                // UbloxReceiver's lower-cased name contains.
                receiverTypeHint = receiverTypeHint.Replace("-", string.Empty).Replace(" ", string.Empty);
                receiverTypeHint = receiverTypeHint.ToLowerInvariant();
                _logger.DebugFormatted("Detection hint: {0}", receiverTypeHint);

                registeredReceivers.Sort(
                    delegate(Type type, Type type2)
                    {
                        // The comparer puts a type first if its lower-cased name contains the
                        // hint, its pattern matched, or it is UbloxReceiver and the hint contains
                        // "com5". Otherwise NmeaGnssReceiver sorts last, and a type goes first
                        // when only the second type matches. If none of these apply, the current
                        // list positions decide.
                        if (type.Name.ToLowerInvariant().Contains(receiverTypeHint) || hintedReceivers.Contains(type) ||
                            receiverTypeHint.Contains("com5") && type == typeof(Ublox.UbloxReceiver))
                            return -1;

                        if (type == typeof(NmeaGnssReceiver))
                        {
                            // Put NMEA receivers near the bottom
                            return 1;
                        }

                        if (type2.Name.ToLowerInvariant().Contains(receiverTypeHint) || hintedReceivers.Contains(type2))
                            return 1;

                        var receiverIndex1 = registeredReceivers.IndexOf(type);
                        var receiverIndex2 = registeredReceivers.IndexOf(type2);

                        if (receiverIndex1 < receiverIndex2)
                            return -1;

                        if (receiverIndex1 == receiverIndex2)
                            return 0;

                        return 1;
                    });
            }
            else _logger.DebugFormatted("No detection hint");

            foreach (var receiverType in registeredReceivers)
            {
                // Cancellation is checked only between types; Detect itself is not given the
                // token.
                cancellationToken?.ThrowIfCancellationRequested();

                var receiver = (GnssReceiver)_appServiceProvider.Get(receiverType);

                // Receives the normalized hint, or null when none was supplied.
                receiver.DetectionHint = receiverTypeHint;

                // If the device has just one registered receiver, assume we may have an unknown type,
                // and try for a longer period to see if we can find it.
                if (registeredReceivers.Count == 1)
                    receiver.DetectionTimeout += 1000;

                try
                {
                    var result = await receiver.Detect(provider);

                    lastDetectionResults.Add(result);

                    if (result == DetectionResult.Success)
                    {
                        _logger.InfoFormatted("Detected receiver type {0}", receiver);
                        foundReceiver = receiver;
                        break;
                    }

                    _logger.DebugFormatted("Failed to detect required data for {0}", receiver);

                    // ErrorOut ends the whole search, not just this type, after the receiver is
                    // disposed.
                    if (result == DetectionResult.ErrorOut)
                    {
                        await receiver.DisposeAsync();
                        _logger.WarnFormatted("Detection errored out on {0}", receiver.ReceiverName);
                        break;
                    }
                }
                catch (Exception e)
                {
                    // If detection throws, including on cancellation, that receiver is disposed
                    // and the loop moves on to the next type; a cancelled caller token then stops
                    // the loop at the next check.
                    if (!(e is OperationCanceledException))
                        _logger.Error($"Detection for {receiver} failed", e);

                    await receiver.DisposeAsync();
                }
            }

            // If nothing is found and this call enabled the provider, the provider is disabled.
            // Otherwise leaveEnabled false disables it even when a receiver was found. A found
            // receiver becomes Current only with leaveEnabled true, and the provider is then left
            // on.
            if (foundReceiver == null && enabled)
            {
                await provider.Disable().ConfigureAwait(false);
            }
            else if (!leaveEnabled)
            {
                await provider.Disable().ConfigureAwait(false);
            }
            else if (foundReceiver != null)
            {
                await UpdateCurrentReceiver(foundReceiver).ConfigureAwait(false);
            }

            return foundReceiver;
        }

        public IGnssReceiver Current { get; private set; }

        /// <summary>
        /// Builds a new snapshot on each read, pairing each type with its pattern or null.
        /// </summary>
        public IReadOnlyList<GnssReceiverRegistration> RegisteredReceivers =>
            _registeredReceivers.Select(type => new GnssReceiverRegistration(type,
                _deviceNameHints.TryGetValue(type, out var hint) ? hint : null)).ToList();

        private async Task UpdateCurrentReceiver(IGnssReceiver receiver)
        {
            // Setting the same receiver again changes nothing and raises no event.
            if (Current == receiver) return;
            var lastReceiver = Current;
            if (lastReceiver != null) lastReceiver.Error -= OnReceiverError;
            Current = receiver;

            if (receiver != null) receiver.Error += OnReceiverError;

            if (lastReceiver != Current)
            {
                // The replaced receiver is disposed only if it is a GnssReceiver instance.
                if (lastReceiver is GnssReceiver r) await r.DisposeAsync();
                RaiseCurrentGnssDeviceChanged();
            }
        }

        public event EventHandler<GnssDeviceErrorEventArgs> ReceiverError;

        public void UpdateDataProvider(IGnssDataProvider dataProvider)
        {
            _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
        }

        public event EventHandler CurrentGnssDeviceChanged;

        /// <summary>
        /// Removes the entry as it returns it, so each run's results can be read once; a second
        /// call gives null until the next detection on that provider.
        /// </summary>
        public IList<DetectionResult> GetDetectionResults(IGnssDataProvider dataProvider)
        {
            var providerKey = dataProvider.ToString();

            if (_lastDetectionResults.ContainsKey(providerKey))
            {
                var results = _lastDetectionResults[providerKey];
                _lastDetectionResults.Remove(providerKey);

                return results;
            }

            return null;
        }

        #region Async Disposable

        /// <summary>
        /// Current is disabled here but not disposed; the change event is raised even if there was
        /// no current receiver.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Current != null && Current.IsEnabled)
            {
                _logger.Info($"Disposing current receiver connection");
                await Current.Disable().ConfigureAwait(false);
            }

            if (Current != null) Current.Error -= OnReceiverError;
            Current = null;

            RaiseCurrentGnssDeviceChanged();
        }

        #endregion

        private void RaiseCurrentGnssDeviceChanged()
        {
            CurrentGnssDeviceChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseReceiverError(GnssDeviceErrorEventArgs e)
        {
            ReceiverError?.Invoke(this, e);
        }

        /// <summary>
        /// Re-raises the current receiver's error with the host as sender.
        /// </summary>
        private void OnReceiverError(object sender, GnssDeviceErrorEventArgs e)
        {
            RaiseReceiverError(e);
        }
    }
}
