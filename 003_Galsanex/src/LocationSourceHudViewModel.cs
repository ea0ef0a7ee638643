using GARRINIX.Devices.Hemisphere;
using System;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.Units;
using DorneBex.Gis.Units;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Ntrip; using Galsanex.Configuration;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex;

/// <summary>View model for the location source HUD — the overlay that displays the GPS/GNSS accuracy and correction source status.</summary>
public sealed partial class LocationSourceHudViewModel : ViewModelBase
{
    /// <summary>
    /// Grey used for the HUD colour when there is no position, but only off Android; on Android a
    /// null position still goes to AccuracyHelper.GetAccuracyColor.
    /// </summary>
    private const string HudNoPositionColor = "#808080";

    /// <summary>
    /// The locator whose correction state is tracked; AttachToLocator replaces it on each provider
    /// switch and sets it to null when the manager has no current provider, so the event handler
    /// always reads the latest one.
    /// </summary>
    private IGeoLocator? _geolocator;

    private readonly IGeometryMeasurements _geometryMeasurements;

    /// <summary>
    /// Watches IsListening of the current locator; it is disposed and replaced on every
    /// AttachToLocator call so an old provider cannot toggle this HUD.
    /// </summary>
    private IDisposable? _isListeningDisposable;

    /// <summary>
    /// Holds the event handlers of one listening period; disposing it detaches them all and clears
    /// _lastState.
    /// </summary>
    private CompositeDisposable? _subscription;

    /// <summary>
    /// Lives for the whole view model: the position/settings pipeline and the provider-switch
    /// watcher, released only in Dispose.
    /// </summary>
    private readonly CompositeDisposable _outerSubscription;

    /// <summary>
    /// Last correction inputs passed to UpdateState; null means nothing applied yet, which forces
    /// the next event to update.
    /// </summary>
    private (CorrectionOption Preferred, CorrectionSourceType Active, NtripState NtripState, FixQuality Fix)? _lastState;

    /// <summary>Constructs an instance of a location source HUD view model.</summary>
    /// <param name="geolocator">The geolocator to monitor.</param>
    /// <param name="appSettings">The application settings.</param>
    /// <param name="geometryMeasurements">The geometry measurement strategy.</param>
    /// <param name="application">The application instance.</param>
    /// <param name="loggerFactory">The factory for logger instances.</param>
    public LocationSourceHudViewModel(
        IGeoLocator geolocator,
        IAppSettings appSettings,
        IGeometryMeasurements geometryMeasurements,
        IApplication application,
        ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        // The field starts as the constructor's locator; with a manager, AttachToLocator
        // overwrites it at once with the current provider.
        _geolocator = geolocator;
        _geometryMeasurements = geometryMeasurements;

        // Outer long-lived subscription (disposed on Dispose). Sets up the LocationHUD observables
        // and, when the geolocator is also an IGeolocationManager, watches for provider switches.
        _outerSubscription = new CompositeDisposable();

        // CombineLatest emits only after the position and both settings have each produced a
        // value, then again on any change; the second element of each setting tuple is the value
        // passed to GetAccuracyText. This pipeline stays bound to the constructor's geolocator
        // even after provider switches.
        geolocator.ObservePosition()
            .CombineLatest(
                ObservableEx.CombineLatest(
                    appSettings.ObserveSettingChanged(s => s.UnitSystem),
                    appSettings.ObserveSettingChanged(s => s.LocationHudText)),
                (position, settings) =>
                {
                    string color = position == null && application.Platform != ApplicationPlatform.Android
                        ? HudNoPositionColor
                        : AccuracyHelper.GetAccuracyColor(position);
                    // h is the HUD text: unit system plus the chosen text mode, worked out from
                    // the same position the colour came from.
                    string h = GetAccuracyText(position, settings.Item1.Item2, settings.Item2.Item2);
                    return (color, h);
                })
            .Subscribe(state =>
            {
                AccuracyColor = state.color;
                // Text is written and logged only when it differs, so repeated fixes with
                // identical text do not flood the trace log.
                if (state.h != AccuracyText)
                {
                    AccuracyText = state.h;
                    Logger.LogTrace("Location status: {text} color: {color}", state.h, state.color);
                }
            })
            .DisposeWith(_outerSubscription);

        // With a manager, correction tracking follows its current provider; StartWith attaches to
        // the present provider immediately instead of waiting for the first switch event.
        if (geolocator is IGeolocationManager manager)
        {
            Observable.FromEventPattern(
                h => manager.CurrentProviderChanged += h,
                h => manager.CurrentProviderChanged -= h)
                .Select(_ => manager.CurrentProvider)
                .StartWith(manager.CurrentProvider)
                .Subscribe(AttachToLocator)
                .DisposeWith(_outerSubscription);
        }
        else
        {
            // A plain locator is attached once and never replaced.
            AttachToLocator(geolocator);
        }
    }

    /// <summary>The accuracy color for the location dot.</summary>
    public string? AccuracyColor
    {
        get;
        // SetProperty stores the value and raises the change notification through the base class.
        private set => SetProperty(ref field, value);
    }

    /// <summary>The accuracy text overlay of the location dot.</summary>
    public string? AccuracyText
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>The currently active correction source of the geolocator.</summary>
    [ReactiveProperty]
    public CorrectionSourceType ActiveCorrectionSource
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>The current display text for the correction source.</summary>
    [ReactiveProperty]
    public string? CorrectionSourceDisplayText
    {
        get;
        private set
        {
            // Logs only when SetProperty reports a change, so resetting to the same text stays
            // silent.
            if (SetProperty(ref field, value))
            {
                Logger.LogInformation("Correction source changed: {value}", value);
            }
        }
    }

    /// <summary>The current app icon for the correction source.</summary>
    [ReactiveProperty]
    public AppIcon CorrectionSourceIcon
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>The current text of the correction warning.</summary>
    [ReactiveProperty]
    public string? CorrectionWarningText
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>Whether corrections can be applied with the current geolocator.</summary>
    [ReactiveProperty]
    public bool IsCorrectable
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>Whether observing for corrections changes is enabled with the current geolocator.</summary>
    public bool IsEnabled
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>The currently preferred correction source of the geolocator.</summary>
    [ReactiveProperty]
    public CorrectionOption PreferredCorrectionSource
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // The outer subscription goes first so no provider switch can call AttachToLocator while
        // the per-locator subscriptions are being torn down.
        if (disposing)
        {
            _outerSubscription?.Dispose();
            _isListeningDisposable?.Dispose();
            _subscription?.Dispose();
            Logger.LogDebug("Disposing Location HUD");
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Switches correction tracking to a new locator: drops every handler on the old one, then
    /// waits for the new one to start listening before hooking its events.
    /// </summary>
    private void AttachToLocator(IGeoLocator? locator)
    {
        // Stored before anything else because OnCorrectionSourceInvalidationEvent reads
        // _geolocator, not the sender.
        _geolocator = locator;

        _isListeningDisposable?.Dispose();
        _subscription?.Dispose();

        // A manager without a current provider yields null; the HUD shows no correction data and
        // disabled.
        if (locator == null)
        {
            SetAsDisabled();
            return;
        }

        // Each true value builds a fresh set of event handlers; a false value drops them and
        // clears the correction display.
        _isListeningDisposable = locator.ObserveIsListening().Subscribe(isListening =>
        {
            if (!isListening)
            {
                // Disposing clears _lastState too, so after listening resumes the first event
                // always reaches UpdateState.
                _subscription?.Dispose();
                SetAsDisabled();
                return;
            }
            // Subscribe only hooks events; the correction display stays as it is until the first
            // PositionChanged or correction event fires.
            IsEnabled = true;
            Subscribe(locator);
        });
    }

    /// <summary>
    /// Used when there is no locator or it stopped listening: correction fields cleared and the
    /// control marked disabled.
    /// </summary>
    private void SetAsDisabled()
    {
        SetAsUncorrectable();
        IsEnabled = false;
    }

    /// <summary>
    /// Puts every correction property back to its empty value: None for enums, null for texts,
    /// false for IsCorrectable.
    /// </summary>
    private void SetAsUncorrectable()
    {
        IsCorrectable = false;
        ActiveCorrectionSource = CorrectionSourceType.None;
        PreferredCorrectionSource = CorrectionOption.None;
        CorrectionSourceDisplayText = null;
        CorrectionSourceIcon = AppIcon.None;
        CorrectionWarningText = null;
    }

    /// <summary>
    /// Builds the event hooks for one listening period; each += is paired with a disposable -= in
    /// _subscription so a single Dispose undoes them all.
    /// </summary>
    private void Subscribe(IGeoLocator locator)
    {
        _subscription = new CompositeDisposable();

        // Registered first so tearing down this period forgets the cached state and the next
        // period cannot be skipped as unchanged.
        Disposable.Create(() => _lastState = null)
            .DisposeWith(_subscription);

        // Hooked for every locator: for receivers without correction support it is the only
        // trigger, letting the handler infer correction from fix quality.
        locator.PositionChanged += OnCorrectionSourceInvalidationEvent;
        Disposable.Create(() => locator.PositionChanged -= OnCorrectionSourceInvalidationEvent)
            .DisposeWith(_subscription);

        // Correction events exist only when the locator is a GNSS receiver locator whose receiver
        // implements ICorrectedGeoLocator; otherwise the display is reset, but PositionChanged
        // stays hooked and can later mark it correctable again.
        if (locator is not IGnssReceiverGeoLocator { Receiver: ICorrectedGeoLocator correctedLocator })
        {
            SetAsUncorrectable();
            return;
        }

        // NTRIP connection and controller state events are hooked only when the receiver has an
        // NTRIP controller; without one the handler treats NTRIP as Inactive.
        if (correctedLocator is INtripDevice { NtripController: not null } ntripDevice)
        {
            ntripDevice.NtripController.ConnectionStateChanged += OnCorrectionSourceInvalidationEvent;
            Disposable.Create(() => ntripDevice.NtripController.ConnectionStateChanged -= OnCorrectionSourceInvalidationEvent)
                .DisposeWith(_subscription);

            ntripDevice.NtripController.StateChanged += OnCorrectionSourceInvalidationEvent;
            Disposable.Create(() => ntripDevice.NtripController.StateChanged -= OnCorrectionSourceInvalidationEvent)
                .DisposeWith(_subscription);
        }

        correctedLocator.ActiveCorrectionSourceChanged += OnCorrectionSourceInvalidationEvent;
        Disposable.Create(() => correctedLocator.ActiveCorrectionSourceChanged -= OnCorrectionSourceInvalidationEvent)
            .DisposeWith(_subscription);

        correctedLocator.RequestedCorrectionSourceChanged += OnCorrectionSourceInvalidationEvent;
        Disposable.Create(() => correctedLocator.RequestedCorrectionSourceChanged -= OnCorrectionSourceInvalidationEvent)
            .DisposeWith(_subscription);

        correctedLocator.PreferredCorrectionChanged += OnCorrectionSourceInvalidationEvent;
        Disposable.Create(() => correctedLocator.PreferredCorrectionChanged -= OnCorrectionSourceInvalidationEvent)
            .DisposeWith(_subscription);
    }

    /// <summary>
    /// Every hooked event lands here; the sender and args are ignored and the state is re-read from
    /// _geolocator.
    /// </summary>
    private void OnCorrectionSourceInvalidationEvent(object? sender, EventArgs e)
    {
        // Locators without correction support: correction is inferred from the last fix quality,
        // and only while listening.
        if (_geolocator is not IGnssReceiverGeoLocator { Receiver: ICorrectedGeoLocator correctedLocator })
        {
            GnssPosition? position = _geolocator is { IsListening: true } ? _geolocator.LastReceivedPosition : null;
            // Example: a WAAS fix maps to SBAS and an RTKFloat fix to ARTK; a missing position or
            // any other fix quality maps to None.
            CorrectionSourceType source = position?.FixQuality switch
            {
                FixQuality.DGPS or FixQuality.WAAS => CorrectionSourceType.SBAS,
                FixQuality.RTK => CorrectionSourceType.ARTK,
                FixQuality.RTKFloat => CorrectionSourceType.ARTK,
                _ => CorrectionSourceType.None
            };

            // Only IsCorrectable and the display text are touched on this path; icon, warning and
            // the source properties keep their previous values.
            if (source == CorrectionSourceType.None)
            {
                IsCorrectable = false;
                CorrectionSourceDisplayText = null;
                return;
            }

            IsCorrectable = true;
            CorrectionSourceDisplayText = source.ToDisplayString();
            return;
        }

        // Without an NTRIP controller the state counts as Inactive, which UpdateState treats like
        // any other non-connected state.
        NtripState ntripState = correctedLocator is INtripDevice { NtripController: not null } ntripDevice
            ? ntripDevice.NtripController!.State
            : NtripState.Inactive;
        var current = (
            Preferred: correctedLocator.PreferredCorrection,
            Active: correctedLocator.ActiveCorrectionSource,
            NtripState: ntripState,
            Fix: correctedLocator.FixQuality);
        // Positions arrive far more often than correction changes; if preferred, active, NTRIP
        // state and fix are all unchanged, UpdateState is skipped.
        if (_lastState == null ||
            _lastState.Value.Preferred != current.Preferred ||
            _lastState.Value.Active != current.Active ||
            _lastState.Value.NtripState != current.NtripState ||
            _lastState.Value.Fix != current.Fix)
        {
            _lastState = current;
            UpdateState(current.Preferred, current.Active, current.NtripState, current.Fix);
        }
    }

    /// <summary>
    /// Works out icon, display text and warning from the four inputs and publishes them together;
    /// the display text defaults to the active source's name.
    /// </summary>
    private void UpdateState(CorrectionOption preferred, CorrectionSourceType active, NtripState ntripState, FixQuality fix)
    {
        AppIcon icon = AppIcon.None;
        string displayText = active.ToDisplayString();
        string? warning = null;

        // Corrections applied over NTRIP win regardless of the preference: RtkConnected icon and
        // "RTK" for RTK or RTKFloat fixes, otherwise the NTRIP name, with no warning.
        if (ntripState == NtripState.CorrectionsApplied && active.SatisfiesCorrectionOption(CorrectionOption.NTRIP))
        {
            icon = AppIcon.RtkConnected;
            displayText = fix is FixQuality.RTK or FixQuality.RTKFloat ? "RTK" : CorrectionOption.NTRIP.ToDisplayString();
        }
        else
        {
            // Without applied NTRIP corrections, the preference decides; preferences not listed
            // below leave the icon None and no warning.
            switch (preferred)
            {
                case CorrectionOption.NTRIP:
                    // Connected NTRIP shows the NTRIP icon and warns only if the active source
                    // does not meet the preference.
                    if (ntripState == NtripState.Connected)
                    {
                        icon = AppIcon.NtripConnected;
                        if (!active.SatisfiesCorrectionOption(preferred))
                        {
                            warning = string.Format(CultureInfo.CurrentCulture, StringResources.LocationsAreNotBeingCorrectedFormat, preferred.ToDisplayString());
                        }
                    }
                    else if (ntripState == NtripState.PartiallyConnected)
                    {
                        // A partial connection asks for an NTRIP profile while showing the RTK
                        // icon.
                        warning = StringResources.ConfigureAnNtripProfile;
                        icon = AppIcon.RtkConnected;
                    }
                    else
                    {
                        // Any other NTRIP state, Inactive included, shows the NTRIP icon with the
                        // profile warning.
                        icon = AppIcon.NtripConnected;
                        warning = StringResources.ConfigureAnNtripProfile;
                    }

                    break;
                // SBAS and Auto warn with the preference's name filled into the format string when
                // the active source does not meet it.
                case CorrectionOption.SBAS:
                    if (!active.SatisfiesCorrectionOption(preferred))
                    {
                        warning = string.Format(CultureInfo.CurrentCulture, StringResources.LocationsAreNotBeingCorrectedFormat, preferred.ToDisplayString());
                    }

                    break;
                case CorrectionOption.Auto:
                    if (!active.SatisfiesCorrectionOption(preferred))
                    {
                        warning = string.Format(CultureInfo.CurrentCulture, StringResources.LocationsAreNotBeingCorrectedFormat, preferred.ToDisplayString());
                    }

                    break;
                // ATLAS uses a fixed warning text instead of the formatted one.
                case CorrectionOption.ATLAS:
                    if (!active.SatisfiesCorrectionOption(preferred))
                    {
                        warning = StringResources.CorrectionsNotBeingApplied;
                    }

                    break;
            }
        }

        // All six properties are written at once, so listeners of the Observable properties never
        // see icon and warning from different states; IsCorrectable is always true on this path.
        ActiveCorrectionSource = active;
        PreferredCorrectionSource = preferred;
        CorrectionSourceIcon = icon;
        CorrectionSourceDisplayText = displayText;
        CorrectionWarningText = warning;
        IsCorrectable = true;
    }

    /// <summary>An observable of the active correction source changes of this object.</summary>
    public IObservable<CorrectionSourceType> ActiveCorrectionSourceObservable => this.ObservePropertyChanged().Where(x => x.PropertyName == nameof(ActiveCorrectionSource)).Select(_ => ActiveCorrectionSource).StartWith(ActiveCorrectionSource);

    /// <summary>An observable of the correction source display text changes of this object.</summary>
    public IObservable<string?> CorrectionSourceDisplayTextObservable => this.ObservePropertyChanged().Where(x => x.PropertyName == nameof(CorrectionSourceDisplayText)).Select(_ => CorrectionSourceDisplayText).StartWith(CorrectionSourceDisplayText);

    /// <summary>An observable of the correction source app icon changes of this object.</summary>
    public IObservable<AppIcon> CorrectionSourceIconObservable => this.ObservePropertyChanged().Where(x => x.PropertyName == nameof(CorrectionSourceIcon)).Select(_ => CorrectionSourceIcon).StartWith(CorrectionSourceIcon);

    /// <summary>An observable of the correction warning text changes of this object.</summary>
    public IObservable<string?> CorrectionWarningTextObservable => this.ObservePropertyChanged().Where(x => x.PropertyName == nameof(CorrectionWarningText)).Select(_ => CorrectionWarningText).StartWith(CorrectionWarningText);

    /// <summary>An observable of the is correctable changes of this object.</summary>
    public IObservable<bool> IsCorrectableObservable => this.ObservePropertyChanged().Where(x => x.PropertyName == nameof(IsCorrectable)).Select(_ => IsCorrectable).StartWith(IsCorrectable);

    /// <summary>An observable of the preferred correction source changes of this object.</summary>
    public IObservable<CorrectionOption> PreferredCorrectionSourceObservable => this.ObservePropertyChanged().Where(x => x.PropertyName == nameof(PreferredCorrectionSource)).Select(_ => PreferredCorrectionSource).StartWith(PreferredCorrectionSource);

    /// <summary>
    /// The HUD text the setting asks for: the horizontal accuracy, the elevation (alone, with the
    /// horizontal accuracy or with the vertical accuracy), or the coordinates of the fix.
    /// </summary>
    private static string GetAccuracyText(GnssPosition? position, UnitSystem unitSystem, LocationHUDText hudText)
    {
        // NaN altitude is treated like a missing position: both show the unavailable text instead
        // of a distance.
        string elevation = position == null || double.IsNaN(position.SeaLevelAltitude)
            ? StringResources.LocationHud_ElevationUnavailable
            : new GeoDistance(position.SeaLevelAltitude).ToString(unitSystem);
        // Elevation, elevation with vertical error and coordinates handle a null position
        // themselves; the other modes hand the position to GetAccuracyText as it is.
        return hudText switch
        {
            LocationHUDText.Elevation => elevation,
            LocationHUDText.HorizontalAccuracyAndElevation => $"{position.GetAccuracyText(unitSystem)} | {elevation}",
            LocationHUDText.ElevationAndVerticalAccuracy => position?.Accuracy?.EstimatedVerticalError is double vertical
                ? $"{elevation} \u00B1 {new GeoDistance(vertical).ToString(unitSystem)}"
                : elevation,
            LocationHUDText.Coordinates => position == null
                ? StringResources.Map_AccuracyNotAvailable
                : string.Format(CultureInfo.CurrentCulture, "{0:F6}, {1:F6}", position.Latitude, position.Longitude),
            _ => position.GetAccuracyText(unitSystem),
        };
    }
}
