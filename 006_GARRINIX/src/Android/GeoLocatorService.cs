/*
 * Runs as an Android service that owns one active IGeoLocator and relays its positions and
 * listening state to clients. The locator is built from a parcelled configuration: fused, platform
 * location services, NMEA, or a Bluetooth receiver. A client binds with an intent carrying that
 * configuration, and OnBind or OnRebind stores it as pending. The binder's OnBound then calls
 * CompleteBind, which disposes any previous locator and creates the new one. Positions flow from
 * the locator's PositionChanged through UpdatePosition into LastReceivedPosition and this
 * service's own PositionChanged event. Open sessions are counted; if any remain when the last
 * client unbinds, the service promotes itself to the foreground, and a new bind or the last
 * session closing demotes it.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.Res;
using Android.Locations;
using Android.OS;
using AndroidX.Core.App;
using LorroMex.Android.Services;
using LorroMex;
using Java.Lang;
using GARRINIX.Android.Services;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using LorroMex.Logging;
using Polly;
using Polly.Retry;
using AndroidApplication = Android.App.Application;

namespace GARRINIX.Android
{
	public abstract class GeoLocatorService : global::Android.App.Service,
		IPortInfoGeoLocator,
		IGnssReceiverGeoLocator,
		IGeoLocationSessionProvider
	{
		private const string NotificationChannelId = "com.sytador.galsanex.geolocation";
		public const string ServiceGeoLocatorConfiguration = "com.sytador.geolocator.service.config";
		protected const string Tag = nameof(GeoLocatorService);

		/// <summary>
		/// Set by OnConfigurationChanged and cleared on bind or rebind; while set, OnUnbind does
		/// not promote the service to the foreground.
		/// </summary>
		private bool _changingConfiguration;
		/// <summary>
		/// Configuration the live locator was built from; null until a locator is created, and
		/// cleared again when CompleteBind tears one down.
		/// </summary>
		private GeoLocatorServiceConfiguration _currentConfiguration;
		private bool _isListening;
		private IGeoLocator _locator;
		/// <summary>
		/// Configuration from the latest bind intent. It is cleared only once a locator has been
		/// created from it, so a failed creation leaves it for StartListeningAsync to retry.
		/// </summary>
		private GeoLocatorServiceConfiguration _pendingConfiguration;
		/// <summary>
		/// Number of open sessions, changed only with Interlocked; OnUnbind reads it to decide on
		/// foreground promotion.
		/// </summary>
		private long _sessions;

		protected abstract void ConfigureNotification(NotificationCompat.Builder notificationBuilder);

		protected abstract ILogger GetLogger(string name);

		protected abstract IPermissionsService GetPermissionsService();


		protected abstract IGnssReceiverHost GetReceiverHost();


		public IGnssDataProvider DataProvider
		{
			// Only NMEA-based locators expose a data provider; for any other locator, or none,
			// this is null.
			get { return (_locator as INmeaGeoLocator)?.DataProvider; }
		}

		public bool IsRunningInForeground { get; private set; }

		public INmeaProcessor NmeaProcessor
		{
			get { return (_locator as INmeaGeoLocator)?.NmeaProcessor; }
		}

		protected GeoLocatorServiceBinder Binder { get; private set; }

		public Task<IGeoLocationSession> StartCaptureSession()
		{
			// Each call opens a session that holds a foreground reference until it is disposed;
			// capture and navigation sessions behave identically here.
			return Task.FromResult<IGeoLocationSession>(new ServiceGeoLocationSession(this));
		}

		public Task<IGeoLocationSession> StartNavigationSession()
		{
			return Task.FromResult<IGeoLocationSession>(new ServiceGeoLocationSession(this));
		}

		public IGnssReceiver Receiver
		{
			get { return (_locator as IGnssReceiverGeoLocator)?.Receiver; }
		}

		public bool IsListening
		{
			get => _isListening;
			private set
			{
				// IsListeningChanged is raised only on an actual change, so repeated
				// UpdateIsListening calls with the same state stay silent.
				if (_isListening == value)
					return;
				_isListening = value;

				if (IsListeningChanged != null)
					IsListeningChanged(this, System.EventArgs.Empty);
			}
		}

		/// <summary>
		/// Event which is fired whenever the property IsListening changes
		/// </summary>
		public event EventHandler IsListeningChanged;

		public GnssPosition LastReceivedPosition { get; private set; }

		public string ProviderName
		{
			// Falls back to a fixed name when no locator exists.
			get { return _locator?.ProviderName ?? "Location"; }
		}

		public Task<GnssPosition> GetLastKnownLocationAsync()
		{
			// Returns the cached position without querying the locator, so the result is null
			// until a first position has arrived.
			return Task.FromResult(LastReceivedPosition);
		}

		public async Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null)
		{
			var p = await _locator.GetPositionAsync(timeout, token).ConfigureAwait(false);

			return p;
		}

		public event EventHandler<GnssPositionReceivedEventArgs> PositionChanged;

		public async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken = null)
		{
			try
			{
				GetLogger(Tag)?.Debug($"Starting listening in {Tag} ({GetHashCode()})");
				// Starting the service as well as binding it lets it keep running after clients
				// unbind, until StopSelf is called.
				StartService(new Intent(AndroidApplication.Context, GetType()));

				// The locator must appear within 5 seconds or before the caller cancels, whichever
				// comes first.
				using (var timeoutCancellationTokenSource =
				       new CancellationTokenSource(TimeSpan.FromSeconds(5)))
				using (var linkedTokenSource =
				       CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token,
					       cancellationToken ?? CancellationToken.None))
				{
					// If binding has not yet produced a locator, one is built here from the
					// pending configuration, or from the current one when none is pending.
					if (_locator == null)
					{
						GetLogger(Tag).Warn("Locator had not been created prior to connecting");
						await CreateLocatorForConfiguration(_pendingConfiguration ?? _currentConfiguration);
					}

					// Polls until a locator exists; false means the linked token fired first, for
					// example after 5 seconds with no locator.
					var success = await AsyncSpinWait.SpinUntil(() => _locator != null, linkedTokenSource.Token);
					if (!success)
						throw new TimeoutException("Timeout waiting for Geolocation service to bind");

					await _locator.StartListeningAsync(minimumTime, minimumDistance, cancellationToken).ConfigureAwait(false);
					return true;
				}
			}
			catch (Java.Lang.SecurityException ex)
			{
				// Every failure path logs, stops the service and returns false instead of
				// throwing. Security exceptions are caught first because they are also Java
				// exceptions.
				GetLogger(Tag)?.Error("Could not start location updates, as location permissions seem to have been lost", ex);
				StopSelf();
				return false;
			}
			catch (Java.Lang.Exception ex)
			{
				GetLogger(Tag)?.Error("Could not start location updates", ex);
				StopSelf();
				return false;
			}
			catch (System.Exception ex)
			{
				GetLogger(Tag)?.Warn("Could not start location updates", ex);
				StopSelf();
				return false;
			}
		}

		public async Task<bool> StopListeningAsync()
		{
			try
			{
				// Stopping works without a locator; the service is stopped unless the locator
				// throws a security exception.
				if (_locator != null)
					await _locator.StopListeningAsync().ConfigureAwait(false);

				StopSelf();
				return true;
			}
			catch (Java.Lang.SecurityException ex)
			{
				GetLogger(Tag)?.Error("Could not stop location updates, as location permissions seem to have been lost", ex);
				return false;
			}
		}

		public SerialPortInfo PortInfo
		{
			get { return GetLocatorPortInfo(); }
		}

		public override IBinder OnBind(Intent intent)
		{
			GetLogger(Tag)?.Debug("Geolocation service bind started");

			// A bound client keeps the service alive, so the foreground notification is dropped on
			// every bind and rebind.
			DisableForeground();
			// Throws InvalidOperationException when the intent carries no configuration.
			_pendingConfiguration = GetPendingLocatorConfiguration(intent);
			_changingConfiguration = false;
			return Binder;
		}

		public override void OnConfigurationChanged(Configuration newConfig)
		{
			GetLogger(Tag)?.Debug("Geolocation service configuration changed");

			base.OnConfigurationChanged(newConfig);

			// Marks the next unbind as part of a configuration change so that OnUnbind skips
			// foreground promotion.
			_changingConfiguration = true;
		}

		public override void OnCreate()
		{
			GetLogger(Tag)?.Debug("Geolocation service create started");

			// The binder must exist before any bind, because OnBind returns it.
			Binder = new GeoLocatorServiceBinder(this);

			var builder =
				new NotificationChannelCompat.Builder(NotificationChannelId, NotificationManagerCompat.ImportanceDefault);
			builder.SetName("Galsanex Geolocation");

			// Create notification channel
			NotificationManagerCompat.From(this).CreateNotificationChannel(builder.Build());

			base.OnCreate();
		}

		public override void OnDestroy()
		{
			GetLogger(Tag)?.Debug("Geolocation service destroy started");

			var current = _locator;
			if (current != null)
			{
				GetLogger(Tag)?.Debug($"Disposing {current.ProviderName} ({current.GetHashCode()})");

				// The locator is unsubscribed before it is disposed, so no late events reach a
				// service being destroyed.
				current.PositionChanged -= WhenPositionChanges;

				_locator.IsListeningChanged -= WhenIsListeningChanges;
				current.TryDispose();
			}

			_locator = null;
			// With the locator cleared, IsListening becomes false and IsListeningChanged fires if
			// it had been true.
			UpdateIsListening();
			base.OnDestroy();
		}

		public override void OnRebind(Intent intent)
		{
			GetLogger(Tag)?.Debug("Geolocation service rebinding started");

			DisableForeground();
			_pendingConfiguration = GetPendingLocatorConfiguration(intent);
			_changingConfiguration = false;
			base.OnRebind(intent);
		}

		public override StartCommandResult OnStartCommand(global::Android.Content.Intent intent, StartCommandFlags flags,
			int startId)
		{
			GetLogger(Tag)?.Debug("Geolocation service started");

			// NotSticky: if the system kills the process, it does not recreate the service until
			// it is started or bound again.
			return StartCommandResult.NotSticky;
		}

		public override bool OnUnbind(Intent intent)
		{
			GetLogger(Tag)?.Debug("Geolocation service unbind started");

			try
			{
				if (_changingConfiguration)
				{
					return true;
				}

				// Sessions still open after the last client unbinds promote the service to the
				// foreground.
				if (Interlocked.Read(ref _sessions) > 0)
					EnableForeground();

				// Returning true makes Android call OnRebind, rather than OnBind, for the next
				// client.
				return true;
			}
			finally
			{
				// The binder is told about the unbind on every path, including the early return
				// during a configuration change.
				Binder?.StartUnbind();
			}
		}

		protected async Task<IGeoLocator> CreateLocator(BluetoothAdapter bluetoothAdapter, GeoLocatorServiceConfiguration configuration)
		{
			GetLogger(Tag)?.Debug($"Creating {configuration.ServiceType} GeoLocator");

			IGeoLocator locator;
			// Fused uses FusedLocationGeoLocator when TryCreate succeeds and the platform locator
			// otherwise; the default branch, which includes LocationServices, uses the platform
			// locator.
			switch (configuration.ServiceType)
			{
				case GeoLocatorServiceSource.Fused:
					locator = FusedLocationGeoLocator.TryCreate(GetLogger(nameof(FusedLocationGeoLocator)), out var flocator)
						? (IGeoLocator) flocator
						: new AndroidLocationServicesGeoLocator(GetLogger(nameof(AndroidLocationServicesGeoLocator)));
					break;
				case GeoLocatorServiceSource.Nmea:
					locator = new AndroidNmeaListener((LocationManager) AndroidApplication.Context.GetSystemService(Context.LocationService), GetLogger(nameof(AndroidNmeaListener)));
					break;
				case GeoLocatorServiceSource.Bluetooth:
					// May yield null when a detected receiver does not answer; callers treat null
					// as no locator.
					locator = await GetBluetoothLocator(bluetoothAdapter, configuration.BluetoothDevice).ConfigureAwait(false);
					break;
				default:
					locator = new AndroidLocationServicesGeoLocator(GetLogger(nameof(AndroidLocationServicesGeoLocator)));
					break;
			}

			return locator;
		}

		protected virtual async Task<IGeoLocator> GetBluetoothLocator(BluetoothAdapter bluetoothAdapter, BluetoothDevice device)
		{
			// Reached through CreateLocator when a Bluetooth configuration carries no device.
			if (device is null)
				throw new ArgumentException("The bluetooth device with the specified address was not found");


			// Opens a probe connection limited to 45 seconds.
			var bluetoothDataProvider =
				await CreateBluetoothGnssDataProvider(bluetoothAdapter, device);

			// The cast throws InvalidCastException if the factory returned another provider type.
			var dataProvider = (BluetoothGnssDataProvider) bluetoothDataProvider;
			// Only device names accepted by ReceiverDetectionHelper.IsGeode go through receiver
			// detection; for any other device the probe connection is closed.
			if (ReceiverDetectionHelper.IsGeode(device.Name))
			{
				var receiverHost = GetReceiverHost();
				try
				{
					GetLogger(Tag)?.Debug($"Using receiver host to detect Geode receiver type");
					// On success the open provider stays with the returned GnssReceiverGeoLocator;
					// a null result closes it and falls through to the generic locator.
					if (await receiverHost.DetectReceiverType(dataProvider, true, device.Name).ConfigureAwait(false) is
					    { } receiver)
					{
						GetLogger(Tag).Info($"{device.Name} detected as a GNSSReceiver");
						return new GnssReceiverGeoLocator(receiver);
					}
					else
						await dataProvider.DisposeAsync().ConfigureAwait(false);
				}
				catch (Java.IO.IOException ex)
				{
					// I/O errors whose message mentions "read" or "timeout" mean the device did
					// not answer. The result is null, so no locator is created and the pending
					// configuration is kept.
					if (ex.Message?.Contains("read") == true || ex.Message?.Contains("timeout") == true)
					{
						GetLogger(Tag).Warn($"{device.Name} does not appear to be turned on or available");
						await dataProvider.DisposeAsync().ConfigureAwait(false);
						return null;
					}

					// Other failures close the probe and fall through to the generic locator.
					GetLogger(Tag).Error($"Receiever detection failed", ex);
					await dataProvider.DisposeAsync().ConfigureAwait(false);
				}
				catch (Java.Lang.Exception ex)
				{
					GetLogger(Tag).Error($"Receiever detection failed", ex);
					await dataProvider.DisposeAsync().ConfigureAwait(false);
				}
			}
			else
				await dataProvider.DisposeAsync().ConfigureAwait(false);

			// The generic locator opens its own connection through this factory whenever it needs
			// one, passing its token t into a fresh 45-second window.
			return new DataProviderGeoLocator(new SerialPortInfo
				{
					DeviceId = device.Address,
					DisplayName = device.Name
				},
				GetLogger(nameof(DataProviderGeoLocator)),
				t => CreateBluetoothGnssDataProvider(bluetoothAdapter, device, t));
		}

		protected void UpdatePosition(GnssPosition position)
		{
			// A null position becomes a copy of the last one marked as an invalid fix; with no
			// last position, the null reaches listeners unchanged.
			if (position == null)
			{
				var last = LastReceivedPosition;
				if (last != null)
				{
					position = new GnssPosition(last)
					{
						FixQuality = FixQuality.Invalid,
						FixType = FixType.NotAvailable
					}; // this represents no current position
				}
			}

			// make sure non null positions are set with the right position provider name.
			if (position != null)
			{
				// Positions from a Bluetooth data provider take the device name as provider name,
				// overwriting any name set by the locator.
				if (_locator is INmeaGeoLocator nmeaGeoLocator)
					if (nmeaGeoLocator.DataProvider is BluetoothGnssDataProvider bluetoothDataProvider)
						if (bluetoothDataProvider.BluetoothDevice?.Name != null)
							position.PositionProviderName = bluetoothDataProvider.BluetoothDevice?.Name;

				LastReceivedPosition = position;
			}

			// Fires even for a null position; with no subscribers, a warning is logged instead.
			PositionChanged?.Invoke(this, new GnssPositionReceivedEventArgs(position));

			if (PositionChanged == null)
				GetLogger(Tag)?.Warn($"Nothing is listening to service position changed events {GetHashCode()}");
		}

		internal async Task CompleteBind()
		{
			// Pending is cleared once a locator has been created, so a repeated call without a new
			// bind does nothing.
			if (_pendingConfiguration is null)
			{
				GetLogger(Tag)?.Warn("No pending configuration existed to bind");
				return;
			}

			try
			{
				GeoLocatorServiceConfiguration pending = _pendingConfiguration;
				// Equality compares service type and device address, so rebinding with an equal
				// configuration keeps the running locator.
				if (pending == _currentConfiguration)
				{
					GetLogger(Tag).Warn($"Service is already bound to {pending.ServiceType} locator");
					return;
				}

				// The old locator is detached and disposed before the new one is created, so at
				// most one locator feeds this service.
				if (_locator != null)
				{
					GetLogger(Tag)?.Debug($"Unsubscribing from previous locator {_locator.ProviderName} ({_locator.GetHashCode()})");
					_locator.PositionChanged -= WhenPositionChanges;
					_locator.IsListeningChanged -= WhenIsListeningChanges;
					await _locator.TryDisposeAsync().ConfigureAwait(false);
					_locator = null;
					_currentConfiguration = null;
				}

				await CreateLocatorForConfiguration(pending);
			}
			finally
			{
				// Keeps IsListening in step even when creation throws partway through.
				UpdateIsListening();
			}
		}

		private async Task CreateLocatorForConfiguration(GeoLocatorServiceConfiguration pending)
		{
			var adapter = ((BluetoothManager) GetSystemService(BluetoothService))?.Adapter;
			// A missing adapter matters only for Bluetooth; the other sources ignore the null
			// adapter.
			if (adapter is null && pending.ServiceType == GeoLocatorServiceSource.Bluetooth)
				throw new NotSupportedException("The device doesn't appear to support bluetooth");

			_locator = await CreateLocator(adapter, pending).ConfigureAwait(false);
			// The configuration moves from pending to current only when a locator was actually
			// created.
			if (_locator != null)
			{
				_currentConfiguration = pending;
				_pendingConfiguration = null;
			}

			// Reads the new locator's state before subscribing to its change event.
			UpdateIsListening();

			if (_locator != null)
			{
				GetLogger(Tag).Info($"Created new service binding to {_locator.ProviderName}");
				_locator.PositionChanged += WhenPositionChanges;
				_locator.IsListeningChanged += WhenIsListeningChanges;
			}
		}

		private async Task<IGnssDataProvider> CreateBluetoothGnssDataProvider(BluetoothAdapter bluetoothAdapter,
			BluetoothDevice device, CancellationToken? cancellationToken = null)
		{
			// Each connection gets its own 45-second limit, combined with any caller token.
			using var timeoutCancellationTokenSource =
				new CancellationTokenSource(
					TimeSpan.FromSeconds(45));
			using var linkedCancellationTokenSource =
				CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token,
					cancellationToken ?? CancellationToken.None);

			var provider = await BluetoothGnssDataProvider.Create(bluetoothAdapter, device,
				GetPermissionsService(),
				GetLogger(nameof(BluetoothGnssDataProvider)),
				linkedCancellationTokenSource.Token).ConfigureAwait(false);
			return provider;
		}

		private void DisableForeground()
		{
			if (!IsRunningInForeground)
				return;

			// Passing true also removes the notification.
			StopForeground(true);

			IsRunningInForeground = false;
		}

		private void EnableForeground()
		{
			try
			{
				if (IsRunningInForeground)
					return;

				var notificationBuilder = new NotificationCompat.Builder(this, NotificationChannelId);
				ConfigureNotification(notificationBuilder);

				// The integer value of NotificationFlags.ForegroundService is used as the
				// notification id.
				StartForeground((int) NotificationFlags.ForegroundService,
					notificationBuilder.Build());

				IsRunningInForeground = true;
			}
			catch (Java.Lang.Exception ex)
			{
				// Promotion failures are logged and leave the service in the background.
				GetLogger(Tag)?.Error(
					$"Promoting the service to the foreground failed",
					ex);
				IsRunningInForeground = false;
			}
		}

		private IDisposable GetForegroundRef()
		{
			// Each session adds one, and its disposable subtracts one, dropping the foreground
			// only at zero. For example, with two sessions open, closing one leaves a count of 1
			// and the notification stays.
			Interlocked.Increment(ref _sessions);
			return Disposable.Create(() =>
			{
				if (Interlocked.Decrement(ref _sessions) == 0)
					DisableForeground();
			});
		}

		private SerialPortInfo GetLocatorPortInfo()
		{
			if (_locator == null)
				return null;

			// A locator with its own port info reports it; any other gets one built from its class
			// name and provider name.
			if (_locator is IPortInfoGeoLocator pil)
				return pil.PortInfo;

			var name = _locator.GetType().Name;
			return new SerialPortInfo
			{
				DeviceId = name,
				PortName = name,
				DisplayName = _locator.ProviderName
			};
		}

		private GeoLocatorServiceConfiguration GetPendingLocatorConfiguration(Intent intent)
		{
			if (intent.GetParcelableExtra(ServiceGeoLocatorConfiguration) is not GeoLocatorServiceConfiguration config)
				throw new InvalidOperationException("Could not find the locator configuration in the intent");

			// An equal configuration is replaced by the current instance, so CompleteBind sees the
			// very object already in use.
			return config switch
			{
				var _ when config == _currentConfiguration => _currentConfiguration,
				_ => config
			};
		}

		private void UpdateIsListening()
		{
			IsListening = _locator?.IsListening ?? false;
		}

		private void WhenIsListeningChanges(object sender, System.EventArgs e)
		{
			UpdateIsListening();
		}

		private void WhenPositionChanges(object sender, GnssPositionReceivedEventArgs e)
		{
			UpdatePosition(e.Position);
		}

		/// <summary>
		/// Pairs a foreground reference with a passthrough session; Dispose releases the foreground
		/// reference first, then the session.
		/// </summary>
		private sealed class ServiceGeoLocationSession : IGeoLocationSession
		{
			private readonly IDisposable _foregroundRef;
			private readonly PassthroughGeoLocationSession _session;

			public ServiceGeoLocationSession(GeoLocatorService service)
			{
				_foregroundRef = service.GetForegroundRef();
				_session = new PassthroughGeoLocationSession(service);
			}
			public void Dispose()
			{
				_foregroundRef.Dispose();
				_session.Dispose();
			}

			public IObservable<GnssPosition> PositionCaptured => _session.PositionCaptured;
		}

		
	}
}
