/*
 * Runs a navigation screen that guides the user toward a target geometry on a map by merging GNSS
 * positions and compass readings into one filtered heading. OnAppearing calls Initialize, which
 * loads a JSON navigation config and builds a reactive pipeline: each new position or compass
 * reading is paired with the latest of the other and scored by GetBestHeading. The results are
 * buffered over a time window, averaged by AverageHeadings and passed to UpdateFilteredHeading on
 * the UI thread. Each position event then moves the historical waypoint and refreshes the accuracy
 * text, bearing line, progress ratio and arrival or navigating-away flags. Dispose detaches the
 * handlers, stops the compass only if this instance started it, and cleans up the view context.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DorneBex.Core.Units;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Gis.Units;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Map;

namespace Galsanex.ViewModel;

public class NavigateViewModel : ScreenViewModel<NavigateMessage>
{
    /// <summary>
    /// Combined with Locations.SettingsDirectory by both LoadStoredNavConfig and SaveCurrentConfig,
    /// so the two read and write the same file.
    /// </summary>
    public const string NavigationConfigFileName = "nav-config.json";

    /// <summary>
    /// Upper clamp for GetDestinationError. InvalidateArrived also refuses arrival at or beyond
    /// this distance, whatever the combined error.
    /// </summary>
    internal const double MaximumDestinationErrorMeters = 3.0;
    /// <summary>
    /// Floor for a reported destination error when the current fix is not RTK. With an RTK fix the
    /// smaller RTK floor applies instead.
    /// </summary>
    internal const double DestinationErrorFloorMeters = 0.33;
    internal const double RtkDestinationErrorFloorMeters = 0.1;
    /// <summary>
    /// Used when the destination reports no horizontal error and the current fix is not RTK.
    /// </summary>
    internal const double UnknownDestinationErrorMeters = 0.25;

    private string? _accuracySubText;
    private ScreenGeometryViewModel? _bearingLine;
    private AsyncRelayCommand? _closeCommand;
    private string? _compassStatusText;
    private double _currentHeading;
    private IDisposable? _currentHeadingSubscription;
    private string? _directionHelpText;
    /// <summary>
    /// Only set to true, through ShowArrived, so it stays true after ShowArrived later turns false.
    /// </summary>
    private bool _hasArrived;
    /// <summary>
    /// Backs HistoricalLocation, the reference point for projected bearings and for the magnetic
    /// declination applied to compass readings.
    /// </summary>
    private GnssPosition? _historicalWaypoint;
    private bool _isNorthUp;
    /// <summary>
    /// Distance to the target at the last accepted position. InvalidateArrived compares against it
    /// to detect moving away.
    /// </summary>
    private GeoDistance? _lastDistance;
    /// <summary>
    /// Last position whose speed qualified its GNSS heading. GetBestHeading reuses that heading
    /// while the user stays within 1.2 m of it.
    /// </summary>
    private GnssPosition? _lastHighSpeedHeading;
    private ScreenGeometryViewModel? _navigateGeometry;
    private double _proximityRatio;
    private bool _showArrived;
    private bool _showCompassStatus;
    private bool _showDirectionHelpText;
    private AsyncRelayCommand? _showGnssConfigCommand;
    private AsyncRelayCommand? _showLayerSelectorCommand;
    private bool _showNavigatingAway;
    /// <summary>
    /// Set only by StartCompass, so Dispose stops the compass only when this instance turned it on.
    /// </summary>
    private bool _startedCompass;
    private GnssPosition? _startingPosition;
    private string? _title;
    private IGeoLocationSession? _navigationSession;
    private AsyncRelayCommand? _toggleNavigationModeCommand;
    private AsyncRelayCommand? _resumeNavigationCommand;
    private IToastService _toastService;
    /// <summary>
    /// Kept so that a repeated toggle dismisses the previous toast before showing the new one.
    /// </summary>
    private ToastNotification? _navigationModeNotification;

    private readonly IApplication _app;
    /// <summary>
    /// Restarted on every CurrentHeading assignment. IsAcceptableGnssPositionHeadingCandidate lets
    /// slow positions through once this exceeds the buffered window.
    /// </summary>
    private readonly Stopwatch _lastHeadingUpdate = Stopwatch.StartNew();
    private bool _isNavigating = true;
    /// <summary>
    /// A new Guid makes the name unique per instance. It is given to Map and released in Dispose.
    /// </summary>
    private readonly ViewContext _viewContext = new($"{nameof(NavigateViewModel)}{Guid.NewGuid()}");

    /// <summary>
    /// Only stores dependencies and builds child view models. Subscriptions and config loading
    /// happen later in Initialize, which OnAppearing calls.
    /// </summary>
    public NavigateViewModel(IGeoLocator geoLocator, ICompass compass, IAppSettings settings,
        ILocations locations,
        IApplication app, ILoggerFactory loggerFactory,
        IMapLayerService layerService, IProjectStorage storage, IToastService toastService)
        : base(loggerFactory.CreateLogger<NavigateViewModel>())
    {
        Compass = compass;
        Locations = locations;
        GeoLocator = geoLocator;
        Map = new EditableMapViewModel(layerService, geoLocator, storage, app, settings, app.Ioc.Get<IGeometryMeasurements>(),
            loggerFactory)
        { ViewContext = _viewContext };
        TargetLocation = new TargetLocationViewModel();
        _toastService = toastService;
        _app = app;
    }

    public string? AccuracySubText
    {
        get => _accuracySubText;
        set => SetProperty(ref _accuracySubText, value);
    }

    public ScreenGeometryViewModel? BearingLine
    {
        get => _bearingLine;
        set => SetProperty(ref _bearingLine, value);
    }

    /// <summary>
    /// When GNSS is off, it opens the GNSS configuration dialog and toggles IsNavigating only after
    /// the dialog is hidden and GNSS is listening; otherwise it shows a warning. When GNSS is
    /// already on, it toggles at once.
    /// </summary>
    public AsyncRelayCommand ResumeNavigationCommand =>
        _resumeNavigationCommand ?? (_resumeNavigationCommand = new AsyncRelayCommand(async () =>
        {
            if (!GeoLocator.IsListening)
            {
                await new GnssConfigurationMessage().AfterHidden(async _ =>
                {
                    if (!GeoLocator.IsListening)
                    {
                        await ToastNotification.ShowWarning(StringResources.Navigate_GpsNeededToStartNavigation);
                    }
                    else
                    {
                        IsNavigating = !IsNavigating;
                    }
                }).Show().ConfigureAwait(false);

                return;
            }

            IsNavigating = !IsNavigating;
        }));

    public AsyncRelayCommand ToggleNavigationModeCommand =>
        _toggleNavigationModeCommand ??= new AsyncRelayCommand(ToggleNavigationMode);

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    public ICompass Compass { get; }

    public string? CompassStatusText
    {
        get => _compassStatusText;
        set
        {
            // ShowCompassStatus depends on this text being non-empty, so it is re-notified
            // whenever the text changes.
            if (SetProperty(ref _compassStatusText, value))
                OnPropertyChanged(nameof(ShowCompassStatus));
        }
    }

    public double CurrentHeading
    {
        get => _currentHeading;
        protected internal set
        {
            if (SetProperty(ref _currentHeading, value))
                OnPropertyChanged(nameof(DirectionAngle));

            // Runs even when the value is unchanged, so the stopwatch and CurrentHeadingUpdated
            // reflect every heading update, not only changes.
            _lastHeadingUpdate.Restart();
            CurrentHeadingUpdated?.Invoke(this, new CurrentHeadingChangedEventArgs(value));
        }
    }

    public string? CurrentSpeed
    {
        get
        {
            // Returns null without a speed, and also for unit systems other than imperial and
            // metric.
            if (GeoLocator.LastReceivedPosition?.Speed is not { } speed)
                return null;

            return Map.Units switch
            {
                DorneBex.Core.Units.UnitSystem.Imperial
                    => $"{speed.MilesPerHour:N1} {DorneBex.Core.Units.Unit.MilesPerHour.ShortDisplay}",
                DorneBex.Core.Units.UnitSystem.Metric =>
                    $"{speed.KilometersPerHour:N1} {DorneBex.Core.Units.Unit.KilometersPerHour.ShortDisplay}",
                _ => null
            };
        }
    }

    /// <summary>
    /// Bearing to the target minus the current heading, in degrees and not normalized. For example,
    /// bearing 10 and heading 350 give -340, which points the same way as 20. With no geometry the
    /// bearing counts as 0.
    /// </summary>
    public double DirectionAngle
    {
        get
        {
            double wayHeading = NavigateGeometry?.BearingValue ?? default;
            return wayHeading - CurrentHeading;
        }
    }


    public string? DirectionHelpText { get => _directionHelpText; set => SetProperty(ref _directionHelpText, value); }

    public IGeoLocator GeoLocator { get; }

    public bool HasArrived
    {
        get => _hasArrived;
        set => SetProperty(ref _hasArrived, value);
    }

    public GnssPosition? HistoricalLocation
    {
        get => _historicalWaypoint;
        set => SetProperty(ref _historicalWaypoint, value);
    }

    public bool IsNavigating
    {
        get => _isNavigating;
        set
        {
            if (SetProperty(ref _isNavigating, value))
            {
                OnPropertyChanged(nameof(DirectionAngle));
                // Restarting navigation rebases HistoricalLocation on the latest fix, so projected
                // bearings and declination start from here.
                if (value && GeoLocator.LastReceivedPosition != default)
                    HistoricalLocation = GeoLocator.LastReceivedPosition;
            }
        }
    }

    public bool IsNorthUp
    {
        get => _isNorthUp;
        set
        {
            if (SetProperty(ref _isNorthUp, value))
                OnPropertyChanged(nameof(DirectionAngle));
        }
    }

    public ILocations Locations { get; }

    public EditableMapViewModel Map { get; }

    /// <summary>
    /// Backed by a static field, so a loaded config is shared by every instance. A change
    /// re-applies the current non-zero heading as approximate Historical data, which refreshes the
    /// direction help text.
    /// </summary>
    public NavigationConfig NavConfig
    {
        get => _navConfig;
        set
        {
            if (_navConfig != value)
            {
                _navConfig = value;
                if (CurrentHeading != 0)
                {
                    UpdateCurrentHeading(new HeadingData(CurrentHeading, SensorReadingAccuracy.Approximate, DateTime.Now,
                        HeadingSource.Historical));
                }
            }
        }
    }

    public ScreenGeometryViewModel? NavigateGeometry
    {
        get => _navigateGeometry;
        set
        {
            var old = _navigateGeometry;

            // Captures the old geometry first so its PropertyChanged handler can be detached. Only
            // the current geometry's bearing changes then refresh DirectionAngle.
            if (SetProperty(ref _navigateGeometry, value))
            {
                if (old is not null)
                {
                    old.PropertyChanged -= OnNavigateGeometryPropertyChanged;
                }

                if (value is not null)
                {
                    value.PropertyChanged += OnNavigateGeometryPropertyChanged;
                }

                OnPropertyChanged(nameof(ShowElevationChange));
                OnPropertyChanged(nameof(DirectionAngle));
            }
        }
    }

    private void OnNavigateGeometryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ScreenGeometryViewModel.BearingValue))
        {
            OnPropertyChanged(nameof(DirectionAngle));
        }
    }

    /// <summary>
    /// Truncates to an integer percent: a ratio of 0.876 gives 87. A ratio of zero or less, as when
    /// the user is farther than at the start, gives 0.
    /// </summary>
    public int PercentComplete => ProximityRatio <= 0 ? 0 : (int)(ProximityRatio * 100);

    public double ProximityRatio
    {
        get => _proximityRatio;
        set
        {
            if (SetProperty(ref _proximityRatio, value))
            {
                OnPropertyChanged(nameof(PercentComplete));
                OnPropertyChanged(nameof(RemainingRatio));
            }
        }
    }

    /// <summary>
    /// Not clamped. A negative ProximityRatio yields a value above 1.
    /// </summary>
    public double RemainingRatio => 1.0 - ProximityRatio;

    public bool ShowArrived
    {
        get => _showArrived;
        set
        {
            // Arrival is latched: turning this on sets HasArrived, while turning it off leaves
            // HasArrived unchanged.
            if (SetProperty(ref _showArrived, value))
            {
                if (value)
                    HasArrived = true;
            }
        }
    }

    /// <summary>
    /// Visible only when the flag is set and there is status text to show.
    /// </summary>
    public bool ShowCompassStatus { get => _showCompassStatus && !string.IsNullOrEmpty(CompassStatusText); set => SetProperty(ref _showCompassStatus, value); }

    public bool ShowDirectionHelpText
    { get => _showDirectionHelpText; set => SetProperty(ref _showDirectionHelpText, value); }

    public AsyncRelayCommand ShowGnssConfigCommand =>
        _showGnssConfigCommand ??= new AsyncRelayCommand(ShowGnssConfig);

    public AsyncRelayCommand ShowLayerSelectorCommand =>
        _showLayerSelectorCommand ??= new AsyncRelayCommand(ShowLayerSelector);

    public bool ShowNavigatingAway { get => _showNavigatingAway; set => SetProperty(ref _showNavigatingAway, value); }

    public GnssPosition? StartingPosition
    {
        get => _startingPosition;
        set => SetProperty(ref _startingPosition, value);
    }

    public TargetLocationViewModel TargetLocation { get; }

    public string? Title { get => _title; set => SetProperty(ref _title, value); }


    /// <summary>
    /// True when the target location has a Z that is neither 0 nor NaN, or when the geometry's
    /// closest point is a Point3D with such a Z.
    /// </summary>
    public bool ShowElevationChange =>
        TargetLocation.CurrentLocation?.Z is not (0 or double.NaN) and not null ||
        NavigateGeometry?.GetClosestPoint() is Point3D { Z: not (0 or double.NaN) };

    /// <summary>
    /// Circular mean in degrees. A single angle is returned unchanged. For two angles, it first
    /// tries the midpoint reached from each side with wrap-around arithmetic. When both agree, as
    /// 10 and 30 both giving 20, that midpoint is used. Otherwise, as with 350 and 10, it falls
    /// back to averaging unit vectors.
    /// </summary>
    public static double AverageAngleDegrees(params double[] angles)
    {
        static double AddAngles(double l, double m) => ((l + m + 180) % 360) - 180;

        if (angles.Length == 2)
        {    // Shortest distance starting at left, adding right, does it end with right?
            var left = angles[0];
            var right = angles[1];
            var diffLetoRe = AddAngles(left, AddAngles(-left, right) / 2);
            var diffRetoLe = AddAngles(right, AddAngles(-right, left) / 2);

            // Both directions agreeing means the halfway point is unambiguous. Otherwise the
            // angles straddle the wrap point and the vector mean decides.
            if (Math.Abs(diffLetoRe - diffRetoLe) < 0.0001)
                return diffLetoRe.NormalizeAngle();
        }

        if (angles.Length == 1)
        {
            return angles[0];
        }

        double sinSum = 0d, cosSum = 0d;
        foreach (var angle in angles)
        {
            sinSum += Math.Sin(MathExtensions.ToRadians(angle));
            cosSum += Math.Cos(MathExtensions.ToRadians(angle));
        }

        // Atan only covers -90 to 90. Adding 180 when the cosine sum is negative moves the result
        // to the other half-plane, and adding 360 when only the sine sum is negative makes it
        // positive.
        var avgAngle = MathExtensions.ToDegrees(Math.Atan(sinSum / cosSum));
        if (cosSum < 0)
        {
            avgAngle += 180;
        }
        else if (sinSum < 0)
        {
            avgAngle += 360;
        }

        return avgAngle.NormalizeAngle();
    }

    public async Task ShowLayerSelector()
    {
        // Record types are hidden in the selector, and after it closes every record-type layer is
        // turned off so navigation shows only base layers.
        Map.LayerSelectorMessage.HideRecordTypes = true;

        await Map.ShowMapLayerSelector();

        // Set the default layer options for navigation
        foreach (var item in Map.LayerSelectorMessage.ViewModel.LayerOptions.Where(l => l.Type == MapLayerType.RecordType))
            item.IsVisible = false;
    }

    public override async Task OnAppearing(NavigateMessage message)
    {
        // Initialize must finish first so the heading pipeline and handlers exist before positions
        // are processed. It returns early when already initialized.
        await base.OnAppearing(message).ConfigureAwait(false);

        await Initialize();

        Title = Message.Title;

        // Created before the position handling below, because InvalidatePositionAccuracy and the
        // bearing line need NavigateGeometry.
        CreateNavigationGeometry();

        // This would be false when navigating while the GPS was still off
        if (GeoLocator.LastReceivedPosition != default)
        {
            HistoricalLocation = GeoLocator.LastReceivedPosition;
            InvalidatePositionAccuracy(Map.GeoLocator.LastReceivedPosition);
            await StartNavigationSession().ConfigureAwait(false);
        }
        else
        {
            AccuracySubText = StringResources.Navigate_NoGps;
            // Without any fix, the GNSS configuration dialog is opened. Its hidden callback starts
            // the navigation session if GNSS is then listening.
            await ShowGnssConfig().ConfigureAwait(false);
        }

        Map.App.TrackEvent("Navigate",
            new Dictionary<string, string>
            {
                {"GPS Connected", GeoLocator.IsListening.ToString()},
                {"Compass Supported", Compass.IsSupported.ToString()},
                {"Compass Active", Compass.IsMonitoring.ToString()}
            });

        // Due to duration of time it takes to init compass, we launch compass on a little start up delay
        if (NavConfig.CompassProcessing != CompassProcessing.Disable)
            LaunchCompassMonitoring().SafeFireAndForget(Logger);
    }

    /// <summary>
    /// Waits one second, then on the UI thread starts the compass only if it is supported, not
    /// already monitoring and still allowed by NavConfig. The config is checked again because it
    /// may change during the delay.
    /// </summary>
    private async Task LaunchCompassMonitoring()
    {
        Logger.LogDebug("Launching compass");
        await Task.Delay(1000);
        await Map.App.InvokeOnUIAsync(() =>
        {
            if (!Compass.IsMonitoring && Compass.IsSupported)
            {
                if (NavConfig.CompassProcessing != CompassProcessing.Disable)
                {
                    Logger.LogDebug("Launching compass tracking");

                    StartCompass();
                }
            }
        });
    }

    public void StartCompass()
    {
        Logger.LogInformation("Starting compass to support navigation");
        _startedCompass = true;
        // Sets the flag before starting, so Dispose knows to stop the compass later.
        Compass.Start(CompassUpdateRate.UI, true);
    }

    public override async Task OnAppeared(NavigateMessage message)
    {
        await base.OnAppeared(message);
        // Zooms once the view has appeared and a target geometry exists.
        if (NavigateGeometry != null)
            Map.RaiseZoomToExtentRequest();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // Stops the navigation session and detaches both event handlers before disposing
                // children, so no callback runs into disposed objects. The finally block releases
                // the view context even if this teardown throws.
                base.Dispose(true);

                CancelNavigationSession();

                GeoLocator.PositionChanged -= OnPositionChanged;
                Compass.ReadingChanged -= OnCompassReadingChanged;
                if (_startedCompass && Compass.IsMonitoring)
                {
                    Logger.LogDebug("Stopping compass");
                    Compass.Stop();
                }
                Map.Dispose();
                _currentHeadingSubscription?.Dispose();
                TargetLocation.Dispose();
            }
            finally
            {
                ViewContextHub.CleanViewContext(this, _viewContext);
            }
        }
        else
            base.Dispose(false);
    }

    public event EventHandler<CurrentHeadingChangedEventArgs>? CurrentHeadingUpdated;

    public event EventHandler<GnssPositionReceivedEventArgs>? PositionReceived;

    /// <summary>
    /// Immutable heading sample passed through the pipeline. ElapsedTime is measured from
    /// DateTime.UtcNow.
    /// </summary>
    protected internal readonly struct HeadingData
    {
        public HeadingData(double heading, SensorReadingAccuracy accuracy, DateTime timestamp, HeadingSource source)
        {
            Heading = heading;
            Accuracy = accuracy;
            Timestamp = timestamp;
            Source = source;
        }

        public double Heading { get; }
        public SensorReadingAccuracy Accuracy { get; }
        public DateTime Timestamp { get; }
        public HeadingSource Source { get; }
        public TimeSpan ElapsedTime => DateTime.UtcNow - Timestamp;
    }

    /// <summary>
    /// Records where a heading came from. With outlier dampening off, UpdateFilteredHeading applies
    /// only Compass and Gnss samples and drops the rest.
    /// </summary>
    internal protected enum HeadingSource
    {
        Unspecified,
        Compass,
        Gnss,
        CombinedAverage,
        ComputedProjection,
        Historical
    }

    #region Current Heading

    /// <summary>
    /// Static, so every instance reads the same config, and a config loaded by one instance
    /// persists for later ones.
    /// </summary>
    private static NavigationConfig _navConfig = NavigationConfig.Default;

    internal protected async Task Initialize()
    {
        // The subscription doubles as the initialized flag, so calling this again after a return
        // to the screen does not subscribe twice.
        if (_currentHeadingSubscription is not null)
        {
            Logger.LogDebug("Navigate view model was initialized previously");
            return;
        }

        try
        {
            await LoadStoredNavConfig();
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to load stored navigation configuration");
        }

        if (Compass.IsSupported)
        {
            Logger.LogDebug("Subscribing to compass updates");
            Compass.ReadingChanged += OnCompassReadingChanged;
        }
        else
        {
            CompassStatusText = StringResources.Navigate_CompassNotPresent;
        }
        // Compass status text is shown by default only when debug logging is on.
        ShowCompassStatus = Logger.IsEnabled(LogLevel.Debug);

        var geoReceivedObservable = Observable
            .FromEventPattern<GnssPositionReceivedEventArgs>(
                h => GeoLocator.PositionChanged += h,
                h => GeoLocator.PositionChanged -= h)
            .Select(e => e.EventArgs.Position)
            .Where(IsAcceptableGnssPositionHeadingCandidate);

        var compassReceivedObservable = Observable
            .FromEventPattern<CompassReadingChangedEventArgs>(
                h => Compass.ReadingChanged += h,
                h => Compass.ReadingChanged -= h)
            .Select(e => e.EventArgs.Reading)
            .Where(IsAcceptableCompassReading);

        // Seed heading from the last known position and reading, emitted ahead of the buffered
        // pipeline so the first heading does not wait a full window.
        var locationLastHeading = GetBestHeading(GeoLocator.LastReceivedPosition,
            Compass.LastReceivedReading);

        // Each source starts with its last value so CombineLatest emits immediately. Pairs are
        // scored by GetBestHeading, gathered into overlapping windows, averaged, deduplicated with
        // the struct's field-wise equality and delivered on the UI thread.
        _currentHeadingSubscription = Observable.StartWith(
                geoReceivedObservable.StartWith(GeoLocator.LastReceivedPosition).CombineLatest(
                        compassReceivedObservable.StartWith(Compass.LastReceivedReading),
                        GetBestHeading)
                    .Buffer(NavConfig.BufferedWindowDuration, NavConfig.OverlappedBufferUpdateRate)
                    .Select(AverageHeadings),
                locationLastHeading)
            .DistinctUntilChanged()
            .ObserveOnUI(_app)
            .Subscribe(UpdateFilteredHeading);

        // Records the starting point now if GNSS is already delivering positions.
        if (GeoLocator.IsListening)
        {
            InvalidateStartingLocation(GeoLocator.LastReceivedPosition);
        }

        //
        // Now that we have subscribed, now subscribe to the position changed event.
        // This order means that the subscriptions setup above will receive the event first,
        // which is important because that updates the heading needed by the position changed
        // action below.
        //
        GeoLocator.PositionChanged += OnPositionChanged;
    }

    protected internal HeadingData AverageHeadings(IList<HeadingData> headingsBuffer)
    {
        // Buffer can emit an empty window when nothing arrived. The last known position and
        // reading are then scored directly.
        if (headingsBuffer is null || headingsBuffer.Count == 0)
        {
            return GetBestHeading(GeoLocator.LastReceivedPosition, Compass.LastReceivedReading);
        }

        var headings = new List<double>();
        bool? hasHighAccuracyFirst = null;
        HeadingSource? source = null;
        // Walks from newest to oldest. If the newest sample is not High, every sample in the
        // window is averaged. If it is High, the walk continues while samples are High and younger
        // than max(1, half the window) seconds. The first non-High sample is still added before
        // the walk stops. For a buffer oldest-to-newest of [Approximate, High, High], all three
        // are averaged and the result is High.
        foreach (var headingData in headingsBuffer.Reverse())
        {
            if (hasHighAccuracyFirst == true // Start averaging out after we get some heaidng data
                && headingData.ElapsedTime.TotalSeconds > Math.Max(1,
                    NavConfig.BufferedWindowDuration.TotalSeconds / 2))
                break;

            // Aggregated if any of the data provided is not the began data type
            source = source is not null ? HeadingSource.CombinedAverage : headingData.Source;
            headings.Add(headingData.Heading);

            if (hasHighAccuracyFirst == null)
            {
                hasHighAccuracyFirst = headingData.Accuracy == SensorReadingAccuracy.High;
            }
            // Go back to 'not high accuracy' after we reach the first one with a high accuracy reading. This means we will only use the most recent high accuracy reading.
            else if (headingData is not
                     {
                         Accuracy: SensorReadingAccuracy.High
                     }
                     && hasHighAccuracyFirst == true)
            {
                break;
            }
        }

        var avgAngleDegrees = AverageAngleDegrees(headings.ToArray());

        return new HeadingData(avgAngleDegrees, hasHighAccuracyFirst == true
            ? SensorReadingAccuracy.High
            : SensorReadingAccuracy.Approximate, DateTime.UtcNow,
            source.GetValueOrDefault(HeadingSource.CombinedAverage));
    }

    /// <summary>
    /// Chooses one heading from a position and a compass reading. Order: an acceptable compass
    /// reading not flagged as an outlier; then the GNSS course when moving fast enough; then, for
    /// slow movement, the last fast heading or a bearing projected from HistoricalLocation;
    /// otherwise the current heading.
    /// </summary>
    protected internal HeadingData GetBestHeading(GnssPosition? position, CompassReadingData reading)
    {
        // With no position and an unset compass timestamp there is nothing to score, so the
        // current heading is kept.
        if (position is null && reading.Timestamp is { } time && time == default)
        {
            Logger.LogDebug("No heading data available");
            return new HeadingData(CurrentHeading, SensorReadingAccuracy.Approximate, DateTime.UtcNow,
                HeadingSource.Compass);
        }

        // && binds tighter than ||, so the compass is overridden either by a fresh GNSS fix (under
        // 1.5 s old) faster than the override threshold, or by an Unreliable compass while GNSS
        // offers a course.
        var isOutlierFromCompass = position is { } && position.Speed.HasValue && position.TimeStamp.HasValue
            && position.GetElapsedTime().TotalSeconds < 1.5
            && position.Speed > NavConfig.GpsSpeedOverrideThreshold ||
                reading.Accuracy == SensorReadingAccuracy.Unreliable && position?.TrueHeading is not null;

        // Always mode trusts the compass whenever IsAcceptableCompassReading allows it.
        if (NavConfig.CompassProcessing == CompassProcessing.Always)
        {
            isOutlierFromCompass = false;
        }

        if (IsAcceptableCompassReading(reading) && !isOutlierFromCompass)
        {
            if (reading.HeadingTrueNorth is { } compass1)
            {
                return new HeadingData(compass1, reading.Accuracy, reading.Timestamp.UtcDateTime,
                    HeadingSource.Compass);
            }

            // Magnetic heading is corrected by the declination from HistoricalLocation, and High
            // accuracy is lowered to Approximate because the correction may be zero when that
            // declination is unknown.
            return new HeadingData(reading.HeadingMagneticNorth + HistoricalLocationMagneticDeclination(),
                reading.Accuracy == SensorReadingAccuracy.High ? SensorReadingAccuracy.Approximate : reading.Accuracy,
                reading.Timestamp.UtcDateTime, HeadingSource.Compass);
        }

        if (position is { TrueHeading: { } trueHeading } && position is { Speed: not null } &&
                position.Speed >= NavConfig.MinimumSpeedForGpsHeading)
        {
            // Remembered so later slow positions near this spot keep this course.
            _lastHighSpeedHeading = position;

            // If compass has a heading greater threshold, we assume it is probably going fast enough
            // and the user is facing the correct direction.
            if (position.Speed.Value.MetersPerSecond > NavConfig.MinimumSpeedForGpsHeading.MetersPerSecond * 2.5
                || isOutlierFromCompass && !NavConfig.ApplyOutlierDampening)
            {
                // Above 2.5 times the minimum speed (2.5 m/s for a 1 m/s minimum), or for an
                // outlier with dampening off, the course is applied immediately instead of waiting
                // for the buffer. UpdateFilteredHeading moves itself to the UI thread.
                UpdateFilteredHeading(new HeadingData(trueHeading, SensorReadingAccuracy.High,
                    position.ReceiveTime ?? position.TimeStamp ?? DateTime.UtcNow, HeadingSource.Gnss));
            }

            return new HeadingData(trueHeading, SensorReadingAccuracy.High, position.ReceiveTime ?? DateTime.UtcNow,
                HeadingSource.Gnss);
        }

        if (position != default)
        {
            if (_lastHighSpeedHeading?.TrueHeading is { } lastTrueHeading)
            {
                // Still within road proximity of last high speed heading, don't change current direction
                if (_lastHighSpeedHeading.DistanceTo(position).Meters < 1.2)
                {
                    // Within 1.2 m of the last fast fix, movement is treated as noise and the
                    // previous course is kept.
                    return new HeadingData(lastTrueHeading, SensorReadingAccuracy.Approximate,
                        _lastHighSpeedHeading.ReceiveTime ?? DateTime.UtcNow, HeadingSource.Gnss);
                }
            }

            if (HistoricalLocation is { } traveled)
            {
                var distance = traveled.DistanceTo(position);
                var bearing = GeoMath.GetBearing(HistoricalLocation, position);
                // Needs more than 0.8 m of travel from HistoricalLocation before the projected
                // bearing counts; shorter moves keep the current heading.
                if (distance.Meters > 0.8)
                {
                    return new HeadingData(bearing,
                        SensorReadingAccuracy.Approximate, DateTime.UtcNow,
                        HeadingSource.ComputedProjection);
                }
                else
                {
                    return new HeadingData(CurrentHeading, SensorReadingAccuracy.Approximate, DateTime.UtcNow,
                        HeadingSource.Historical);
                }
            }
        }

        Logger.LogDebug("Could not determine a best heading from null position");
        return new HeadingData(CurrentHeading, SensorReadingAccuracy.Approximate, DateTime.UtcNow,
            HeadingSource.Historical);
    }

    /// <summary>
    /// Entry point for every filtered heading. It may be called from pipeline threads and from
    /// GetBestHeading, so it re-dispatches itself to the UI thread.
    /// </summary>
    internal void UpdateFilteredHeading(HeadingData headingData)
    {
        // make sure we are on the right thread now
        if (!_app.IsMainThread)
        {
            _app.BeginInvokeOnUI(() => UpdateFilteredHeading(headingData));
            return;
        }

        // This stops quick swings that are completely opposite the current heading when
        // we aren't really sure about the ground-truth of the direction.
        if (NavConfig.ApplyOutlierDampening &&
            headingData.Accuracy != SensorReadingAccuracy.High)
        {
            var newHeading = headingData.Heading;
            // With dampening on, a non-High heading that GeoMath rejects as more than 90° from the
            // current one is not taken as is. It is averaged with the current heading and, if
            // available, a projected bearing. For example, a new 150 against a current 10 averages
            // to 80.
            if (!GeoMath.AreWithinTolerance(CurrentHeading, newHeading, 90))
            {
                var candidateHeadingData = new List<double> { newHeading, CurrentHeading };

                if (HistoricalLocation is { } histHere && GeoLocator.LastReceivedPosition is { } hereNow)
                {
                    var guestimateDirection = GeoMath.GetBearing(histHere, hereNow);
                    // The bearing from HistoricalLocation to the latest fix is added only when it
                    // roughly agrees (within 30°) with the current heading, pulling the average
                    // back toward the known direction.
                    if (GeoMath.AreWithinTolerance(CurrentHeading, guestimateDirection, 30))
                    {
                        candidateHeadingData.Add(guestimateDirection);
                    }
                }

                var newHeadingAverage = AverageAngleDegrees(candidateHeadingData.ToArray());

                Logger.LogDebug(
                    $"Dampening {newHeading:N2} to {newHeadingAverage:N2} after avg {candidateHeadingData.Count} values with Current Heading: {CurrentHeading:N1}");

                headingData = new HeadingData(newHeadingAverage, SensorReadingAccuracy.Approximate,
                    headingData.Timestamp, HeadingSource.ComputedProjection);
            }
        }
        else if (!NavConfig.ApplyOutlierDampening)
        {
            // With dampening off, derived headings are dropped and only direct Compass and Gnss
            // samples are applied. With dampening on, High headings pass through unchanged.
            if (headingData.Source is HeadingSource.Unspecified or HeadingSource.CombinedAverage
                or HeadingSource.ComputedProjection or HeadingSource.Historical)
            {
                return;
            }
        }

        UpdateCurrentHeading(headingData);
    }

    private void UpdateCurrentHeading(HeadingData headingData)
    {
        CurrentHeading = headingData.Heading;

        // The move-direction hint is shown only while the heading is less than High accuracy.
        ShowDirectionHelpText = headingData.Accuracy != SensorReadingAccuracy.High;

        switch (NavigateGeometry?.BearingName)
        {
            case "N": DirectionHelpText = StringResources.Navigate_MoveNorth; break;
            case "NW": DirectionHelpText = StringResources.Navigate_MoveNorthWest; break;
            case "NE": DirectionHelpText = StringResources.Navigate_MoveNorthEast; break;
            case "S": DirectionHelpText = StringResources.Navigate_MoveSouth; break;
            case "SW": DirectionHelpText = StringResources.Navigate_MoveSouthWest; break;
            case "SE": DirectionHelpText = StringResources.Navigate_MoveSouthEast; break;
            case "E": DirectionHelpText = StringResources.Navigate_MoveEast; break;
            case "W": DirectionHelpText = StringResources.Navigate_MoveWest; break;
            default:
                // Bearing names other than the eight listed are appended to the generic phrase;
                // with no name, only the generic phrase is used.
                if (NavigateGeometry?.BearingName is string direction)
                {
                    DirectionHelpText = StringResources.Navigate_Move + " " + direction;
                }
                else
                    DirectionHelpText = StringResources.Navigate_Move;
                break;
        }
    }

    /// <summary>
    /// Moves the waypoint only after at least 1 m of travel and, when the old waypoint has a time,
    /// at least 2 s. For example, a 3 m move within 1 s keeps the old waypoint. A missing waypoint
    /// is always replaced, and a missing current position never replaces it.
    /// </summary>
    private bool ShouldUpdateHistoricalWaypoint(GnssPosition? historicalWaypoint, GnssPosition currentPosition)
    {
        if (historicalWaypoint == default)
            return true;

        if (currentPosition == default)
            return false;

        if (GeoMath.GetDistance(historicalWaypoint, currentPosition).Meters < 1)
            return false;

        if (historicalWaypoint.TimeStamp == default && historicalWaypoint.ReceiveTime == default)
            return true;

        if (historicalWaypoint.GetElapsedTime().TotalSeconds < 2)
            return false;

        return true;
    }

    /// <summary>
    /// Handles raw compass events on the UI thread, updates the status text and, in limited cases,
    /// applies the heading directly outside the pipeline.
    /// </summary>
    private void OnCompassReadingChanged(object? sender, CompassReadingChangedEventArgs e)
    {
        // make sure we are on the right thread now
        if (!_app.IsMainThread)
        {
            _app.BeginInvokeOnUI(() => OnCompassReadingChanged(sender, e));
            return;
        }

        var reading = e.Reading;
        // An Unreliable reading only asks for calibration and is not used here.
        if (reading is { Accuracy: SensorReadingAccuracy.Unreliable })
        {
            CompassStatusText = StringResources.Navigate_CompassRequiresCalibration;
            ShowCompassStatus = true;
            return;
        }
        else
        {
            ShowCompassStatus = Logger.IsEnabled(LogLevel.Debug);

            // Approximate and Unknown readings only update the status text and return. Only High
            // readings go on to the direct heading update below.
            switch (reading.Accuracy)
            {
                case SensorReadingAccuracy.High:
                    CompassStatusText = $"Magnetic: {reading.HeadingMagneticNorth:N1} Accuracy: HIGH True: {reading.HeadingTrueNorth:N1}";
                    break;
                case SensorReadingAccuracy.Approximate:
                    CompassStatusText = $"Magnetic: {reading.HeadingMagneticNorth:N1} Accuracy: APPROX True: {reading.HeadingTrueNorth:N1}";
                    return;
                case SensorReadingAccuracy.Unknown:
                    CompassStatusText = $"Magnetic: {reading.HeadingMagneticNorth:N1} Accuracy: UNKNOWN True: {reading.HeadingTrueNorth:N1}";
                    return;
                default:
                    return;
            }

            if (!IsAcceptableCompassReading(e.Reading))
                return;

            // With dampening on, compass readings reach the heading only through the buffered
            // pipeline.
            if (NavConfig.ApplyOutlierDampening) return;

            //// If not going fast enough to trust the GPS, go with compass reading
            if (GeoLocator.LastReceivedPosition?.Speed is not { } speed || speed < NavConfig.GpsSpeedOverrideThreshold)
            {
                // Applied directly only while GNSS speed is missing or below the override
                // threshold, so a fast-moving GNSS course is not overwritten. A missing true-north
                // value falls back to magnetic plus declination.
                var trueHeading = reading.HeadingTrueNorth;
                if (trueHeading is null)
                {
                    trueHeading = reading.HeadingMagneticNorth + HistoricalLocationMagneticDeclination();
                }

                UpdateCurrentHeading(new HeadingData(trueHeading.Value,
                    SensorReadingAccuracy.High, reading.Timestamp.DateTime, HeadingSource.Compass));
            }
        }
    }

    /// <summary>
    /// Declination is HistoricalLocation's true minus magnetic heading: true 100 and magnetic 95
    /// give 5, added to magnetic readings. It is 0 when either value is missing.
    /// </summary>
    private double HistoricalLocationMagneticDeclination()
    {
        var trueHeading = HistoricalLocation?.TrueHeading;
        var magneticHeading = HistoricalLocation?.MagneticHeading;

        double? result;
        if (trueHeading.HasValue && magneticHeading.HasValue)
        {
            result = trueHeading.Value - magneticHeading.Value;
        }
        else
        {
            result = null;
        }

        return result ?? 0;
    }

    #endregion

    #region Navigation Handling

    /// <summary>
    /// Builds the target geometry from the message. Color and icon are overridden only when set and
    /// not None. The bearing line is built after the geometry exists because GetBearingLine
    /// dereferences it.
    /// </summary>
    private void CreateNavigationGeometry()
    {
        NavigateGeometry = new ScreenGeometryViewModel(Map, Message.Geometry);
        if (Message.Color != default)
            NavigateGeometry.Color = Message.Color;

        if (Message.Icon.HasValue && Message.Icon != AppIcon.None)
            NavigateGeometry.Icon = Message.Icon.Value;
        Map.AddGeometry(NavigateGeometry);

        InvalidateBearingLineGeometry();
    }

    /// <summary>
    /// Positions with a true heading and at least the minimum speed always qualify. Otherwise a
    /// position passes only when no heading update has happened for longer than the buffered
    /// window, so a stalled heading can still refresh.
    /// </summary>
    private bool IsAcceptableGnssPositionHeadingCandidate(GnssPosition? position)
    {
        if (position is { TrueHeading: not null } && position is { Speed: not null } &&
            position.Speed >= NavConfig.MinimumSpeedForGpsHeading)
        {
            return true;
        }

        if (_lastHeadingUpdate.Elapsed > NavConfig.BufferedWindowDuration)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Disable rejects every reading, and readings older than 3 s are rejected. Unreliable readings
    /// pass only in AllowUnreliable mode; any other accuracy passes.
    /// </summary>
    private bool IsAcceptableCompassReading(CompassReadingData reading)
    {
        if (NavConfig.CompassProcessing == CompassProcessing.Disable)
        {
            return false;
        }

        var timeAgo = DateTime.UtcNow - reading.Timestamp.UtcDateTime;
        if (timeAgo.TotalSeconds > 3)
        {
            return false;
        }

        if (reading.Accuracy != SensorReadingAccuracy.Unreliable)
        {
            return true;
        }

        return NavConfig.CompassProcessing == CompassProcessing.AllowUnreliable;
    }

    /// <summary>
    /// Keeps the current config when there is no settings directory. Writes the current config to a
    /// new file when none exists. Otherwise it applies the stored one when it differs and is not
    /// null. Exceptions propagate to Initialize, which logs them.
    /// </summary>
    private async Task LoadStoredNavConfig()
    {
        if (string.IsNullOrEmpty(Locations.SettingsDirectory) || !Directory.Exists(Locations.SettingsDirectory))
        {
            Logger.LogWarning("No settings directory");
            return;
        }

        var filename = Path.Combine(Locations.SettingsDirectory, NavigationConfigFileName);

        if (!File.Exists(filename))
        {
            var json = JsonConvert.SerializeObject(NavConfig, Formatting.Indented);
            await File.WriteAllTextAsync(filename, json);
        }
        else
        {
            string json;
            json = await File.ReadAllTextAsync(filename);
            var storedConfig = JsonConvert.DeserializeObject<NavigationConfig>(json);

            // A file that deserializes to null leaves NavConfig unchanged.
            if (storedConfig != NavConfig && storedConfig != default)
            {
                Logger.LogInformation("Loading stored navigation configuration");
                Logger.LogDebug(json);
                NavConfig = storedConfig;
            }
        }
    }

    /// <summary>
    /// Returns the written path. The directory is not checked here, so any file-system failure
    /// propagates to the caller.
    /// </summary>
    public async Task<string?> SaveCurrentConfig()
    {
        var filename = Path.Combine(Locations.SettingsDirectory, NavigationConfigFileName);
        var json = JsonConvert.SerializeObject(NavConfig, Formatting.Indented);

        Logger.LogDebug("Writing nav settings");
        Logger.LogDebug(json);

        await File.WriteAllTextAsync(filename, json);

        return filename;
    }

    /// <summary>
    /// The first call needs a fix to create the line. Later calls only replace its geometry and
    /// reset the map extent.
    /// </summary>
    private void InvalidateBearingLineGeometry()
    {
        if (BearingLine == null)
        {
            if (GeoLocator.LastReceivedPosition == default)
                return;

            BearingLine = new ScreenGeometryViewModel(Map, GetBearingLine())
            { Color = "#FF6D00" };
            Map.AddGeometry(BearingLine);
        }
        else
        {
            BearingLine.Geometry = GetBearingLine();
            Map.ResetExtent();
        }
    }

    /// <summary>
    /// Two-point line from the target's closest point (or its bottom-left point) to the last fix,
    /// or to a default Point2D without one. Requires NavigateGeometry to be set.
    /// </summary>
    private Line2D GetBearingLine()
        => new(new Point2D[]
        {
            NavigateGeometry!.GetClosestPoint() ?? NavigateGeometry.GetBottomLeft(),
            Map.GeoLocator.LastReceivedPosition ?? new Point2D()
        });

    /// <summary>
    /// Per-fix update on the UI thread. The waypoint moves first, then accuracy and arrival, the
    /// bearing line and progress; subscribers and CurrentSpeed are notified last.
    /// </summary>
    private void OnPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
    {
        // Make sure we are on the UI thread
        if (!_app.IsMainThread)
        {
            _app.BeginInvokeOnUI(() => OnPositionChanged(sender, e));
            return;
        }

        if (ShouldUpdateHistoricalWaypoint(HistoricalLocation, e.Position))
            HistoricalLocation = e.Position;

        if (NavigateGeometry == null)
        {
            Logger.LogWarning("Navigation geometry has not yet been initialized");
            return;
        }

        InvalidatePositionAccuracy(e.Position);
        InvalidateBearingLineGeometry();
        InvalidateProximity(e);

        PositionReceived?.Invoke(this, e);
        OnPropertyChanged(nameof(CurrentSpeed));
    }

    /// <summary>
    /// Progress is 1 minus the current distance over the start distance, both measured to the point
    /// closest to the current position. Starting 100 m away and now 25 m away gives 0.75. Being
    /// farther than at the start gives a negative ratio.
    /// </summary>
    private void InvalidateProximity(GnssPositionReceivedEventArgs e)
    {
        InvalidateStartingLocation(e.Position);

        var start = StartingPosition;
        var geo = NavigateGeometry;
        if (geo == default)
            return;

        // The start point itself, or a missing start, counts as full proximity.
        if (e.Position == start || start == default)
        {
            ProximityRatio = 1.0;
            return;
        }

        if (e.Position != default)
        {
            // When no closest point can be found, the previous ratio is kept.
            if (geo.GetClosestPoint(e.Position) is not { } closestPoint)
            {
                Logger.LogDebug("Could not determine a closest point from the current position");
                return;
            }

            var totalDistance = GeoMath.GetDistance(start, closestPoint);
            var coveredDistance = GeoMath.GetDistance(e.Position, closestPoint);

            ProximityRatio = 1.0 - (coveredDistance.Meters / totalDistance.Meters);
        }
    }

    /// <summary>
    /// The starting position is set once, from the first non-null fix that is not at latitude and
    /// longitude 0.
    /// </summary>
    private void InvalidateStartingLocation(GnssPosition? currentPosition)
    {
        if (StartingPosition != default || currentPosition is null)
            return;

        if (currentPosition.Latitude is 0
            && currentPosition.Longitude is 0)
            return;

        StartingPosition = currentPosition;
    }

    private void InvalidatePositionAccuracy(GnssPosition? position)
    {
        if (position?.Accuracy?.EstimatedHorizontalError is null)
        {
            AccuracySubText = default;
            InvalidateArrived(position);
            return;
        }

        // Imperial shows feet with one decimal; every other unit system shows meters with two
        // decimals.
        var error = Map.Units switch
        {
            DorneBex.Core.Units.UnitSystem.Imperial =>
                $"{UnitConverter.ConvertValue((double)position.Accuracy.EstimatedHorizontalError, Unit.Meter, Unit.Feet):N1} {Unit.Feet.ShortDisplay}",
            // We can assume metric here because same cases exist on this switch as in the one above
            // ReSharper disable once StringLiteralTypo
            _ => $"{position.Accuracy.EstimatedHorizontalError:N2} {Unit.Meter.ShortDisplay}"
        };
        // Arrival is re-evaluated on every fix, whether or not an accuracy is known.
        AccuracySubText = $"± {error}".Trim();
        InvalidateArrived(position);
    }

    /// <summary>
    /// Without a destination error it returns 0.1 for RTK and 0.25 otherwise. A reported error is
    /// floored and then capped at 3: 0.2 becomes 0.33 without RTK and stays 0.2 with RTK, while 5
    /// becomes 3.0.
    /// </summary>
    internal static double GetDestinationError(GnssPosition? currentPosition, GnssPosition? destination)
    {
        var hasRtkFix = currentPosition?.FixQuality == FixQuality.RTK;
        var destinationError = destination?.Accuracy?.EstimatedHorizontalError;

        if (destinationError is null)
        {
            return hasRtkFix
                ? RtkDestinationErrorFloorMeters
                : UnknownDestinationErrorMeters;
        }

        var floor = hasRtkFix ? RtkDestinationErrorFloorMeters : DestinationErrorFloorMeters;
        return Math.Min(MaximumDestinationErrorMeters, Math.Max(destinationError.Value, floor));
    }

    /// <summary>
    /// Decides arrival and navigating-away from the distance to the target against the combined
    /// error of this fix and the destination. It also publishes the target point, with its
    /// destination error, to TargetLocation.
    /// </summary>
    private void InvalidateArrived(GnssPosition? position)
    {
        if (position == default)
        {
            ShowArrived = false;
            return;
        }

        // This was crashing on space warp
        if (NavigateGeometry == null)
        {
            Logger.LogWarning("Navigation geometry is not initialized");
            return;
        }

        NavigateGeometry.Invalidate();

        var distanceAway = NavigateGeometry.GetDistanceAway();

        // Own error defaults to 1.1 m when unknown and is capped at 5 m.
        var error = Math.Min(position.Accuracy?.EstimatedHorizontalError ?? 1.1, 5);
        var ourError = error;
        var closestPointAhead = NavigateGeometry.GetClosestPoint();
        var destinationPosition = closestPointAhead as GnssPosition;

        var destinationError = GetDestinationError(position, destinationPosition);
        ourError += destinationError;

        var ourClosestPointAhead = destinationPosition;
        if (closestPointAhead is not null)
        {
            // We can assume that the closest point is a GnssPosition if not provided by a line geometry.
            // That is, the only place we generate this value is in GnssPosition as an extension method
            // of Point2D, so Line2D can never give us a point that was not created by us. Using the different
            // types allows us to share properties/functionality and stay light weight in terms of memory.
            // 
            // It's also important to note that we don't want anything crazy to happen if the closest point
            // is not a GNSS position. This section only helps us prevent invalidating with known high accuracy
            // locations and landmarks but that is an optimization and not needed for the nav process to work.
            if (ourClosestPointAhead == default)
            {
                // A closest point that is not a GnssPosition is wrapped in a new one with no
                // elevation, so TargetLocation always gets a GnssPosition when a closest point
                // exists.
                ourClosestPointAhead = new GnssPosition(DateTime.UtcNow, closestPointAhead.Y, closestPointAhead.X,
                    double.NaN);
            }
            else
            {
                ourClosestPointAhead = new GnssPosition(ourClosestPointAhead)
                {
                    Accuracy = new GnssPositionAccuracy(null, null, null),
                    TimeStamp = DateTime.UtcNow,
                };
            }

            // The published target carries only the destination error as its horizontal accuracy.
            ourClosestPointAhead.Accuracy = new GnssPositionAccuracy(null, null, null)
            {
                EstimatedHorizontalError = destinationError
            };
            ourError = destinationError + error;
        }

        TargetLocation.CurrentLocation = ourClosestPointAhead;
        OnPropertyChanged(nameof(ShowElevationChange));

        // Example: own error 1.0 plus unknown non-RTK destination 0.25 gives 1.25, so 1.0 m away
        // counts as arrived. Anything at or beyond 3 m never does.
        if (distanceAway != null && distanceAway.Value.Meters < ourError
            && distanceAway.Value.Meters < MaximumDestinationErrorMeters)
        {
            ShowArrived = true;
        }
        else
        {
            ShowArrived = false;
        }

        var last = _lastDistance;
        // A null distance on either side makes the comparison false, which clears the away flag.
        if (distanceAway > last &&
            !ShowArrived)
        {
            // Add some tolerance, so small GNSS error doesn't flood this with points farther away
            if (last?.Meters + 0.5 > distanceAway.Value.Meters)
            {
                return;
            }

            ShowNavigatingAway = true;
        }
        else
        {
            ShowNavigatingAway = false;
        }

        _lastDistance = distanceAway;
    }

    /// <summary>
    /// Without GNSS it opens the configuration dialog and retries the toggle after the dialog is
    /// hidden if GNSS is then listening. Otherwise it flips north-up mode and replaces the previous
    /// mode toast.
    /// </summary>
    private async Task ToggleNavigationMode()
    {
        if (!GeoLocator.IsListening)
        {
            await new GnssConfigurationMessage().AfterHidden(async x =>
            {
                if (!GeoLocator.IsListening)
                {
                    await ToastNotification.ShowWarning(StringResources.Navigate_GpsNeededToStartNavigation);
                }
                else
                {
                    await ToggleNavigationMode();
                }
            }).Show().ConfigureAwait(false);

            return;
        }

        IsNorthUp = !IsNorthUp;

        var message = IsNorthUp ? StringResources.Navigate_MapNorthUpOrientation : StringResources.Navigate_MapDirectionOfTravel;

        _navigationModeNotification?.Dismiss();
        _navigationModeNotification = new ToastNotification(message);

        await _toastService.Show(_navigationModeNotification);
    }

    #endregion
    #region Navigation Session

    public override Task OnDisappeared(NavigateMessage message)
    {
        // Releases the navigation session when the screen leaves. Dispose releases it again, which
        // does nothing once the field is null.
        CancelNavigationSession();
        return base.OnDisappeared(message);
    }

    private void CancelNavigationSession()
    {
        if (_navigationSession is not null)
        {
            Logger.LogInformation("Stopping navigation");
        }

        // Clearing the field lets StartNavigationSession start a fresh session later.
        _navigationSession?.Dispose();
        _navigationSession = null;
    }

    /// <summary>
    /// At most one session is held. If the attempt yields null, a later call tries again.
    /// </summary>
    private async Task StartNavigationSession()
        => _navigationSession ??= await GeoLocator.TryStartNavigationSession().ConfigureAwait(false);

    private async Task ShowGnssConfig()
    {
        await new GnssConfigurationMessage()
            .AfterHidden(async _ =>
            {
                // After the dialog closes, the bearing line may be created for the first time now
                // that a fix may exist, and the map zooms to include it.
                InvalidateBearingLineGeometry();
                Map.RaiseZoomToExtentRequest();

                if (GeoLocator.IsListening)
                    await StartNavigationSession().ConfigureAwait(false);
            }).Show().ConfigureAwait(false);
    }

    private async Task Close()
        => await Message.Hide();

    #endregion
}
