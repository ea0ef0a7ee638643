/*
 * Wraps a geolocation manager and re-raises its position events after lowering each position's
 * height by the antenna height from app settings. Every other member forwards straight to the
 * wrapped manager. The public constructor subscribes to the wrapped PositionChanged and to the
 * setting, keeping the latest value in a field, and Dispose removes both subscriptions. Changes
 * are made on the incoming event args object itself, and then PositionChanged is raised with this
 * decorator as the sender.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using Galsanex.Model;

namespace Galsanex
{
	[Decorator(typeof(IGeolocationManager))]
	public sealed class AntennaHeightOffsettingDecorator : IGeolocationManager, IDisposable
	{
		private readonly IDisposable _settingsSubscription;
		private IGeolocationManager _decoratee;
		/// <summary>
		/// Latest antenna height from settings. It is null until the setting callback runs, and
		/// null or zero means no offset.
		/// </summary>
		private double? _antennaHeight;
		
		public AntennaHeightOffsettingDecorator(IGeolocationManager geolocationManager, IAppSettings appSettings)
			: this(geolocationManager)
		{
			// The private constructor this chains to has already validated the decoratee.
			_ = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
			this._decoratee.PositionChanged += this.WhenPositionChanged;
			this._settingsSubscription = appSettings.OnSettingChanged(s => s.AntennaHeight,
				v => _antennaHeight = v);
		}
		
		public void Dispose()
		{
			// Detaches from the decoratee so it no longer holds this instance through the handler.
			this._decoratee.PositionChanged -= this.WhenPositionChanged;
			this._settingsSubscription?.Dispose();
		}
		
		public event EventHandler<GnssPositionReceivedEventArgs> PositionChanged;

		private void WhenPositionChanged(object sender, GnssPositionReceivedEventArgs e)
		{
			if (e.Position != null)
			{
				// A zero or NaN height with no geoid height is passed on without an offset; a NaN
				// height here only records the antenna height on the position.
				if (e.Position.Z == 0 || double.IsNaN(e.Position.Z))
				{
					if (e.Position.GeoidHeight == null)
					{
						if (double.IsNaN(e.Position.Z))
						{
							e.Position.AntennaHeight = this._antennaHeight;
						}
						this.PositionChanged?.Invoke(this, e);
						return;
					}
				}

				// Read once into a local so the check and the subtraction use the same value.
				double? antennaHeight = _antennaHeight;
				if (antennaHeight != null && antennaHeight != 0)
				{
					e.Position.AntennaHeight = antennaHeight;

					// A NaN height with a geoid height gets the antenna height recorded but is not
					// subtracted.
					if (!double.IsNaN(e.Position.Z))
					{
						// Z 105.0 with antenna height 2.0 becomes 103.0; a zero Z that has a geoid
						// height also reaches here and becomes -2.0.
						double z = e.Position.Z;
						z -= antennaHeight.Value;
						// Original is set only while it is still null, so a position that already
						// has one keeps it.
						e.Position.Original ??= (Galsanex.Model.Validation.RawXyz)e.Position;
						e.Position.Z = z;
					}
				}
			}

			// Null and unadjusted positions are forwarded too, so subscribers see every update.
			this.PositionChanged?.Invoke(this, e);
		}
		
		private AntennaHeightOffsettingDecorator(IGeolocationManager decoratee)
			=> this.SetDecoratee(decoratee);
		
		private void SetDecoratee(IGeolocationManager decoratee)
			=> this._decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));

		#region IGeolocationManager implementation

		/// <inheritdoc />
		public Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken) =>
			this._decoratee.DetectAvailableProviders(cancellationToken);

		/// <inheritdoc />
		public Task EnableProvider(IGeoLocator locator) => this._decoratee.EnableProvider(locator);

		/// <inheritdoc />
		public IGeoLocator CurrentProvider => this._decoratee.CurrentProvider;
	
		/// <inheritdoc />
		public bool IsUserDisconnect { get => this._decoratee.IsUserDisconnect; set => this._decoratee.IsUserDisconnect = value; }

		/// <inheritdoc />
		public IReadOnlyList<IGeoLocator> LastDetectedProviders => this._decoratee.LastDetectedProviders;
		
		/// <inheritdoc />
		public event EventHandler CurrentProviderChanged
		{
			// Forwarded events attach handlers to the wrapped manager directly, unlike
			// PositionChanged, which this class raises itself.
			add => this._decoratee.CurrentProviderChanged += value;
			remove => this._decoratee.CurrentProviderChanged -= value;
		}
		
		/// <inheritdoc />
		public event EventHandler<ProviderEventArgs> ProviderDetected
		{
			add => this._decoratee.ProviderDetected += value;
			remove => this._decoratee.ProviderDetected -= value;
		}
		
		/// <inheritdoc />
		public event EventHandler<ProviderEventArgs> ProviderRemoved
		{
			add => this._decoratee.ProviderRemoved += value;
			remove => this._decoratee.ProviderRemoved -= value;
		}
		
		/// <inheritdoc />
		public event EventHandler<ProviderEventArgs> ProviderUpdated
		{
			add => this._decoratee.ProviderUpdated += value;
			remove => this._decoratee.ProviderUpdated -= value;
		}
	
		/// <inheritdoc />
		public Task<GnssPosition> GetLastKnownLocationAsync() => this._decoratee.GetLastKnownLocationAsync();

		/// <inheritdoc />
		public Task<GnssPosition> GetPositionAsync(TimeSpan? timeout, CancellationToken? cancellationToken) =>
			this._decoratee.GetPositionAsync(timeout, cancellationToken);
		
		/// <inheritdoc />
		public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance,
			CancellationToken? cancellationToken) =>
			this._decoratee.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);

		/// <inheritdoc />
		public Task<bool> StopListeningAsync() => this._decoratee.StopListeningAsync();

		/// <inheritdoc />
		public bool IsListening => this._decoratee.IsListening;
		
		/// <inheritdoc />
		public GnssPosition LastReceivedPosition => this._decoratee.LastReceivedPosition;
		
		/// <inheritdoc />
		public string ProviderName => this._decoratee.ProviderName;

		/// <inheritdoc />
		public event EventHandler IsListeningChanged
		{
			add => this._decoratee.IsListeningChanged += value;
			remove => this._decoratee.IsListeningChanged -= value;
		}

		/// <inheritdoc />
		public Task<IGeoLocationSession> StartCaptureSession() => this._decoratee.StartCaptureSession();

		/// <inheritdoc />
		public Task<IGeoLocationSession> StartNavigationSession() => this._decoratee.StartNavigationSession();

		#endregion
	}
}
