/*
 * Manual coordinate entry screen. The two ordinate strings, the zone string and the elevation are
 * each parsed through reactive chains. A shared CoordinateEntryContext combines them into
 * ParsedCoordinate, and nested validation attributes check them. On OK, ParsedCoordinate is
 * written to the message's ResultCoordinate. When a default point is supplied, its elevation is
 * converted to display units, the context fills in labels and text, and GNSS metadata is flattened
 * into display items through a JSON round trip. While the geolocator is listening, a live distance
 * to that point is shown. A coordinate-system settings change reloads the labels and values
 * through the same context.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.Units;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis;
using GARRINIX.CoordinateSystems;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Gis.Units;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Globalization;
using System.Reactive.Linq;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

/// <summary>
/// The screen is opened with a ManualCoordinateMessage: its DefaultPoint seeds the fields, and its
/// ResultCoordinate receives the entered point when OK is chosen.
/// </summary>
public class ManualCoordinateViewModel : ScreenViewModel<ManualCoordinateMessage>
{
    private readonly IAnalytics _analytics;
    private readonly IProjectStorage _storage;
    private readonly ILogger _logger;
    /// <summary>
    /// The Parsed*Observable streams filter PropertyChanged by these property names. The combined
    /// coordinate therefore only sees new values if these read-only properties announce changes
    /// under the names passed in the constructor.
    /// </summary>
    private readonly ReadOnlyObservableProperty<Point3D?> _parsedCoordinate;
    private readonly ReadOnlyObservableProperty<double?> _parsedElevation;
    private readonly ReadOnlyObservableProperty<double?> _parsedOrdinate1;
    private readonly ReadOnlyObservableProperty<double?> _parsedOrdinate2;
    private readonly ReadOnlyObservableProperty<int?> _parsedZone;
    /// <summary>
    /// Stays null unless the screen is opened with a GnssPosition whose metadata extraction
    /// succeeds.
    /// </summary>
    private List<MetaDataItem>? _metaData;
    private AsyncRelayCommand? _selectOkCommand;
    private bool _showGnssMetaData;
    /// <summary>
    /// Shared by parsing (ToProjectGeographic), validation (IsDisplayGeographic), label loading
    /// (ConfigureAsync) and CoordinateSystemName, so all of them see the same coordinate-system
    /// state.
    /// </summary>
    private readonly CoordinateEntryContext _context;

    public ManualCoordinateViewModel(
        IAnalytics analytics,
        IAppSettings settings,
        IGeoLocator geoLocator,
        ISpatialReferenceDirectory spatialReferenceDirectory,
        IProjectStorage storage,
        ILoggerFactory loggerFactory)
    {
        GeoLocator = geoLocator;
        _analytics = analytics;
        _storage = storage;
        Settings = settings;
        _logger = loggerFactory.CreateLogger<ManualCoordinateViewModel>();
        _context = new CoordinateEntryContext(settings, storage, geoLocator, spatialReferenceDirectory, loggerFactory);

        // Get-only, so the unit used to read typed elevations is fixed when the view model is
        // built and is not refreshed by later settings changes.
        ElevationUnit = _context.ElevationUnit;

        // Each change of the ordinate text is parsed by GnssPosition.ParseCoordinate. DisposeWith
        // ties the subscription to this view model's lifetime.
        _parsedOrdinate1 = Ordinate1StringValueObservable
            .Select(GnssPosition.ParseCoordinate)
            .AsReadOnlyObservableProperty(this, nameof(ParsedOrdinate1))
            .DisposeWith(this);

        _parsedOrdinate2 = Ordinate2StringValueObservable
            .Select(GnssPosition.ParseCoordinate)
            .AsReadOnlyObservableProperty(this, nameof(ParsedOrdinate2))
            .DisposeWith(this);

        // ParseZone also sets ParsedHemisphereIsSouth as a side effect. That flag is not one of
        // the combined streams below; it is only read when one of the four inputs emits.
        _parsedZone = ZoneStringObservable
            .Select(ParseZone)
            .AsReadOnlyObservableProperty(this, nameof(ParsedZone))
            .DisposeWith(this);

        // Typed elevations are in ElevationUnit and are converted to meters. A null elevation
        // stays null. For example, if ElevationUnit is feet, 10 becomes 3.048.
        _parsedElevation = ElevationObservable
            .Select(v => v is null ? null : UnitConverter.ConvertValue(v, ElevationUnit, Unit.Meter))
            .AsReadOnlyObservableProperty(this, nameof(ParsedElevation))
            .DisposeWith(this);

        // CombineLatest emits only once all four inputs have produced a value. The StartWith in
        // each Parsed*Observable guarantees this at subscription, so ParsedCoordinate gets a value
        // immediately and then updates on every input change.
        _parsedCoordinate = ParsedOrdinate1Observable
            .CombineLatest(
                ParsedOrdinate2Observable,
                ParsedElevationObservable,
                ParsedZoneObservable,
                (ordinate1, ordinate2, elevation, zone) =>
                    _context.ToProjectGeographic(ordinate1, ordinate2, elevation, zone, ParsedHemisphereIsSouth))
            .AsReadOnlyObservableProperty(this, nameof(ParsedCoordinate))
            .DisposeWith(this);

        // Each new coordinate refreshes the distance readout and re-evaluates whether OK may run.
        _parsedCoordinate.Subscribe(OnParsedCoordinateChanged)
            .DisposeWith(this);

        ErrorsChanged += ManualCoordinateViewModel_ErrorsChanged;

        // Reloads labels and converted values whenever the user picks another coordinate system.
        settings.OnSettingChanged(s => s.CoordinateSystemSettings, OnCoordinateSystemSettingsChanged)
            .DisposeWith(this);
    }

    public System.IObservable<double?> ElevationObservable => this.ObservePropertyChanged()
        .Where(x => x.PropertyName == nameof(Elevation))
        .Select(_ => Elevation)
        .StartWith(Elevation);

    /// <summary>
    /// The command is only invalidated here when errors exist. When errors clear, OK is re-enabled
    /// through the ParsedCoordinate change path instead.
    /// </summary>
    private void ManualCoordinateViewModel_ErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        if (HasErrors)
            _selectOkCommand!.InvalidateCanExecute();
    }

    /// <summary>
    /// Distance is recomputed only while the geolocator is listening and a coordinate parsed. The
    /// CanExecute refresh is posted to the UI thread because this handler runs wherever the
    /// reactive chain fires.
    /// </summary>
    private void OnParsedCoordinateChanged(Point3D? point3D)
    {
        if ((GeoLocator?.IsListening ?? false) && point3D is not null)
            InvalidateDistanceAway(GeoLocator.LastReceivedPosition);

        _storage?.App?.BeginInvokeOnUI(() => SelectOkCommand.InvalidateCanExecute());
    }

    /// <summary>
    /// Like every *Observable property here, this emits the current value first and then each later
    /// change. Each read of the property builds a new pipeline.
    /// </summary>
    public System.IObservable<string> Ordinate1StringValueObservable => this.ObservePropertyChanged()
        .Where(x => x.PropertyName == nameof(Ordinate1StringValue))
        .Select(_ => Ordinate1StringValue)
        .StartWith(Ordinate1StringValue);

    public System.IObservable<string> Ordinate2StringValueObservable => this.ObservePropertyChanged()
        .Where(x => x.PropertyName == nameof(Ordinate2StringValue))
        .Select(_ => Ordinate2StringValue)
        .StartWith(Ordinate2StringValue);

    public System.IObservable<string> ZoneStringObservable => this.ObservePropertyChanged()
        .Where(x => x.PropertyName == nameof(ZoneString))
        .Select(_ => ZoneString)
        .StartWith(ZoneString);

    public System.IObservable<double?> ParsedElevationObservable => this.ObservePropertyChanged()
        .Where(x => x.PropertyName == nameof(ParsedElevation))
        .Select(_ => ParsedElevation)
        .StartWith(ParsedElevation);

    public System.IObservable<double?> ParsedOrdinate1Observable => this.ObservePropertyChanged()
        .Where(x => x.PropertyName == nameof(ParsedOrdinate1))
        .Select(_ => ParsedOrdinate1)
        .StartWith(ParsedOrdinate1);

    public System.IObservable<double?> ParsedOrdinate2Observable => this.ObservePropertyChanged()
        .Where(x => x.PropertyName == nameof(ParsedOrdinate2))
        .Select(_ => ParsedOrdinate2)
        .StartWith(ParsedOrdinate2);

    public System.IObservable<int?> ParsedZoneObservable => this.ObservePropertyChanged()
        .Where(x => x.PropertyName == nameof(ParsedZone))
        .Select(_ => ParsedZone)
        .StartWith(ParsedZone);

    /// <summary>
    /// The reload runs fire-and-forget, with failures logged. CoordinateSystemName is announced
    /// right away, possibly before the asynchronous load finishes.
    /// </summary>
    private void OnCoordinateSystemSettingsChanged(CoordinateSystemSettings settings)
    {
        LoadCoordinateSettings(settings)
            .SafeFireAndForget(_logger);

        OnPropertyChanged(nameof(CoordinateSystemName));
    }

    /// <summary>
    /// Reprojects the given point, or the current ParsedCoordinate, into the selected display
    /// system through the context. It then copies back labels and text. Every assignment feeds the
    /// parsing chains, so ParsedCoordinate is recomputed as the fields change. Errors are logged
    /// and swallowed, leaving earlier values in place.
    /// </summary>
    private async Task LoadCoordinateSettings(CoordinateSystemSettings settings, Point3D? coordinate = null)
    {
        try
        {
            coordinate ??= ParsedCoordinate;
            _logger.LogDebug($"Loading {coordinate} for {settings?.DisplayCoordinateSystem} edit");

            var display = await _context.ConfigureAsync(settings, coordinate);

            ShowZoneEntry = display.ShowZoneEntry;
            Ordinate1Name = display.Ordinate1Name;
            Ordinate2Name = display.Ordinate2Name;
            ElevationLabel = display.ElevationLabel;

            // Only non-null results overwrite the fields, so values the context does not supply
            // keep what the user typed. Zone and SelectedHemisphere each rebuild ZoneString, and
            // an explicit ZoneString from the context is applied after them so it wins.
            if (display.Zone.HasValue)
                Zone = display.Zone.Value.ToString();
            if (display.Hemisphere.HasValue)
                SelectedHemisphere = display.Hemisphere.Value;
            if (display.ZoneString is not null)
                ZoneString = display.ZoneString;
            if (display.Ordinate1Text is not null)
                Ordinate1StringValue = display.Ordinate1Text;
            if (display.Ordinate2Text is not null)
                Ordinate2StringValue = display.Ordinate2Text;
            if (display.ElevationOverride is not null)
                Elevation = display.ElevationOverride;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading coordinate settings");
        }
    }

    public bool ShowZoneEntry
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Returns the numeric zone and records the hemisphere case-insensitively, so a hemisphere of
    /// "s" or "S" marks south and anything else marks north.
    /// </summary>
    private int? ParseZone(string zoneString)
    {
        var (_, zone, hemisphere, _) = CoordinateEntryContext.ParseUtmZone(zoneString);
        ParsedHemisphereIsSouth = hemisphere.ToString().ToUpperInvariant() == "S";
        return zone;
    }

    private bool ParsedHemisphereIsSouth { get; set; }

    public IAppSettings Settings { get; }

    /// <summary>
    /// Created lazily on first access and then reused.
    /// </summary>
    public AsyncRelayCommand CloseCommand => field ??= new AsyncRelayCommand(
        Close);

    public string? DistanceAway
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Held in ElevationUnit display units; the meter value is exposed as ParsedElevation.
    /// </summary>
    [ReactiveProperty]
    public double? Elevation
    {
        get;
        set => SetProperty(ref field, value);
    }

    public Unit ElevationUnit { get; }

    public IGeoLocator? GeoLocator { get; }

    /// <summary>
    /// Default label until LoadCoordinateSettings supplies the name for the active coordinate
    /// system.
    /// </summary>
    public string? Ordinate1Name
    {
        get;
        set => SetProperty(ref field, value);
    } = "Latitude";

    public string? Ordinate2Name
    {
        get;
        set => SetProperty(ref field, value);
    } = "Longitude";

    /// <summary>
    /// Passing true makes the toolkit's validator run the attributes on every set. Validation
    /// follows the change notification, so the synchronous parse chain has already updated
    /// ParsedOrdinate1 when Ordinate1Attribute reads it.
    /// </summary>
    [ReactiveProperty]
    [Ordinate1]
    public string? Ordinate1StringValue
    {
        get;
        set => SetProperty(ref field, value, true);
    }

    [ReactiveProperty]
    [Ordinate2]
    public string? Ordinate2StringValue
    {
        get;
        set => SetProperty(ref field, value, true);
    }

    [ReactiveProperty]
    [ZoneValidation]
    public string? ZoneString
    {
        get;
        set => SetProperty(ref field, value, true);
    }

    public List<Hemisphere> Hemispheres { get; set; } = [Hemisphere.North, Hemisphere.South];

    /// <summary>
    /// A change here or in Zone rebuilds ZoneString. For example, Zone "33" with South gives "33S".
    /// A null Zone gives just "N" or "S", because concatenating null yields an empty string.
    /// </summary>
    public Hemisphere SelectedHemisphere
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                UpdateZoneString();
            }
        }
    }

    public string? Zone
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                UpdateZoneString();
            }
        }
    }

    public IReadOnlyList<MetaDataItem>? MetaData => _metaData;

    public Point3D? ParsedCoordinate => _parsedCoordinate.Value;

    [ReactiveProperty]
    public double? ParsedElevation => _parsedElevation.Value;

    [ReactiveProperty]
    public double? ParsedOrdinate1 => _parsedOrdinate1.Value;

    [ReactiveProperty]
    public double? ParsedOrdinate2 => _parsedOrdinate2.Value;

    [ReactiveProperty]
    public int? ParsedZone => _parsedZone.Value;

    /// <summary>
    /// Enabled only when CanSelectOk holds, meaning there are no validation errors and a coordinate
    /// parsed.
    /// </summary>
    public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(
        SelectOk,
        CanSelectOk);

    public bool ShowDistanceAway
    {
        get;
        set => SetProperty(ref field, value);
    }

    public bool ShowGnssMetaData
    {
        get => _showGnssMetaData;
        set => SetProperty(ref _showGnssMetaData, value);
    }

    public string? ElevationLabel
    {
        get;
        set => SetProperty(ref field, value);
    } = "Elevation";

    /// <summary>
    /// Picks the height to show for a loaded point, in meters.
    /// </summary>
    private double GetSourceElevationMeters(Point3D center)
    {
        // If the project's vertical datum is ellipsoidal, use the ellipsoidal height from the GNSS position
        if (_storage?.ProjectVerticalDatum == VerticalDatum.Ellipsoid &&
            center is GnssPosition gnssPosition &&
            gnssPosition.EllipsoidalHeight is double ellipsoidalHeight &&
            !double.IsNaN(ellipsoidalHeight))
        {
            return ellipsoidalHeight;
        }

        // Z is the fallback for non-GNSS points, for other vertical datums, and for a missing or
        // NaN ellipsoidal height.
        return center.Z;
    }

    public string? CoordinateSystemName => _context.CoordinateSystemName;

    public AsyncRelayCommand ShowCoordinateSystemSelectionCommand => field
        ??= new AsyncRelayCommand(ShowCoordinateSystemSelector);

    /// <summary>
    /// The selector page edits settings directly; any change comes back through the
    /// CoordinateSystemSettings subscription.
    /// </summary>
    private Task ShowCoordinateSystemSelector()
    {
        var message = new LocationSourceSettingsMessage
        {
            RootPageCreator = navigator => new SpatialReferenceConfigurationPage(navigator)
        };

        return message.Show();
    }

    /// <summary>
    /// Turns one serialized property into zero or more display items, appended to metaData. Nested
    /// objects are handled recursively, so their members appear as flat items under their own keys,
    /// without a parent prefix.
    /// </summary>
    private static void GatherMetaData(
        KeyValuePair<string, object?> prop,
        List<MetaDataItem> metaData,
        IAppSettings appSettings)
    {
        // Latitude, Longitude and GeometryType are never shown in the meta data;
        // X and Y are only shown when the display coordinate system is not geographic
        if (prop.Key is "Latitude" or "Longitude" or "X" or "Y" or "GeometryType")
        {
            if (appSettings.CoordinateSystemSettings?.DisplayCoordinateSystem ==
                CoordinateSystemType.LatitudeLongitude || (prop.Key != "X" && prop.Key != "Y"))
            {
                return;
            }
        }

        // a FixType of NoFix is not shown
        if (prop.Key == "FixType" && prop.Value?.ToString() == "0")
        {
            return;
        }

        // Any value whose text is "nan" in any letter case is dropped.
        if (string.Equals(prop.Value?.ToString(), "nan", StringComparison.InvariantCultureIgnoreCase))
        {
            return;
        }

        // if we have a specific set of doubles
        // then we can attempt to convert them
        // to the current unit system
        var elevationProps = new string[]
        {
            "GeoidHeight",
            "Z",
            "AntennaHeight",
            "EstimatedHorizontalError",
            "EstimatedVerticalError",
            "StandardDeviation",
            "RawZ",
            "EllipsoidalHeight"
        };

        // Top-level values from the deserialized dictionary arrive as plain CLR values, while
        // members of nested JObjects arrive as JValue tokens, so both shapes are handled. Here a
        // length in meters is converted to the user's length unit and labelled with its short
        // name. For example, 2.0 m shown in feet becomes 6.562. A NaN length yields no item.
        if (elevationProps.Contains(prop.Key) && prop.Value is double metersValue)
        {
            var (meters, lengthUnit) = ConvertValue(metersValue);

            if (meters.HasValue)
            {
                metaData.Add(new MetaDataItem($"{prop.Key} ({lengthUnit.ToShortString()})", meters.Value.ToString("N3")));
            }

            return;
        }

        if (prop.Value is JValue val)
        {
            var key = prop.Key;

            if (val.Value is double doubleVal)
            {
                var (convertedValue, unit) = ConvertValue(doubleVal);

                // Dilution values and correction age get two decimals, raw X/Y get seven, and
                // everything else gets three.
                var displayFormat = key switch
                {
                    "PositionalDilution" or "HorizontalDilution" or "VerticalDilution" or "CorrectionAge" => "N2",
                    "RawX" or "RawY" => "N7",
                    _ => "N3"
                };

                // Only the listed length keys use the converted value. Other doubles keep their
                // raw value with just the display format applied.
                if (elevationProps.Contains(prop.Key) && convertedValue.HasValue)
                {
                    metaData.Add(new MetaDataItem($"{prop.Key} ({unit.ToShortString()})", convertedValue.Value.ToString(displayFormat)));
                }
                else
                {
                    metaData.Add(new MetaDataItem(key, doubleVal.ToString(displayFormat)));
                }
            }
            else
            {
                metaData.Add(new MetaDataItem(key, val.ToString(CultureInfo.CurrentCulture)));
            }
        }
        else if (prop.Value is JObject obj)
        {
            foreach (var kvp in obj)
            {
                GatherMetaData(new KeyValuePair<string, object?>(kvp.Key, kvp.Value), metaData, appSettings);
            }
        }
        else
        {
            // Plain doubles outside the length list get three decimals. X and Y get eight, so
            // small values are not cut to zero.
            if (prop.Value is double d)
            {
                // round to 3 decimal places
                var format = "N3";

                // eliminate scientific notation
                // numbers that are that precise are actually worthless and misleading
                if (prop.Key is "X" or "Y")
                {
                    format = "N8";
                }

                metaData.Add(new MetaDataItem(prop.Key, d.ToString(format, CultureInfo.CurrentCulture)));
            }
            else
            {
                // this is obviously nuts but how it was deserializing
                // the Fix Quality otherwise DataAnnotations will map any value > 1 to Fix.Survey
                // so we parse this apart in case in the future we need it to remain the raw value for export
                if (prop.Key == "FixQuality" &&
                    Enum.TryParse<FixQuality>(Convert.ToString(prop.Value), out var fixQuality))
                {
                    metaData.Add(new MetaDataItem(prop.Key, fixQuality.ToString()));

                    return;
                }

                if (prop.Key == "FixType" && Enum.TryParse<FixType>(Convert.ToString(prop.Value), out var fixType))
                {
                    metaData.Add(new MetaDataItem(prop.Key, fixType.ToDisplayString()));

                    return;
                }

                if (prop.Key == "PositionSourceType" &&
                    Enum.TryParse<PositionSourceType>(Convert.ToString(prop.Value), out var positionType))
                {
                    metaData.Add(new MetaDataItem(prop.Key, positionType.ToString()));

                    return;
                }

                // Generic fallback: the value's string form, unchanged.
                metaData.Add(new MetaDataItem(prop.Key, Convert.ToString(prop.Value)));
            }
        }

        (double?, Unit) ConvertValue(double value)
        {
            // For NaN it returns (null, default unit), and callers then skip the item.
            if (double.IsNaN(value))
                return default;

            var lengthUnit = appSettings.UnitSystem.GetLengthUnit();

            return (UnitConverter.ConvertValue(value, Unit.Meter, lengthUnit), lengthUnit);
        }
    }

    /// <summary>
    /// Seeds the screen from the message's DefaultPoint when one is given; otherwise only the
    /// coordinate-system labels are loaded. The elevation is set before LoadCoordinateSettings so
    /// that an ElevationOverride from the context can replace it.
    /// </summary>
    public override async Task OnAppeared(ManualCoordinateMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        var point = Message.DefaultPoint;

        if (point is not null)
        {
            _logger.LogInformation("Loading coordinate to edit manually");

            // A NaN Z leaves the elevation empty. Otherwise the meter height is converted to the
            // user's length unit; for example, 100 m under an imperial setting becomes about
            // 328.084 ft.
            Elevation = !double.IsNaN(point.Z)
                ? UnitConverter.ConvertValue(
                    GetSourceElevationMeters(point),
                    Unit.Meter, 
                    Settings.UnitSystem.GetLengthUnit())
            : null;

            await LoadCoordinateSettings(Settings.CoordinateSystemSettings, point).ConfigureAwait(false);

            if (point is GnssPosition position)
            {
                InitializeMetaDataProperties(position);
            }

            // The live distance is hooked up only if the geolocator is already listening when the
            // screen appears.
            if (GeoLocator?.IsListening ?? false)
            {
                GeoLocator.PositionChanged += OnCurrentPositionChanged;
            }
        }
        else
        {
            await LoadCoordinateSettings(Settings.CoordinateSystemSettings).ConfigureAwait(false);
        }
    }

    public override Task OnDisappeared(ManualCoordinateMessage message)
    {
        // Removing a handler that was never added leaves the event unchanged, so this runs whether
        // or not OnAppeared subscribed.
        GeoLocator!.PositionChanged -= OnCurrentPositionChanged;

        return base.OnDisappeared(message);
    }

    private bool CanSelectOk() => !HasErrors && ParsedCoordinate is not null;

    private async Task Close()
    {
        await Message.TryHide().ConfigureAwait(false);
    }

    /// <summary>
    /// Serialization or metadata errors are logged, and the previous metadata is kept.
    /// </summary>
    private void InitializeMetaDataProperties(GnssPosition p)
    {
        try
        {
            var metaData = ExtractGnssMetaData(p, Settings);

            if (metaData is null)
                return;

            _metaData = metaData;
            OnPropertyChanged(nameof(MetaData));
            // The metadata section is shown only when at least one item survived filtering.
            ShowGnssMetaData = metaData.Count > 0;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to deserialize position meta-data");
        }
    }

    /// <summary>
    /// Serializes the position with nulls omitted, so null properties never become items. Each
    /// top-level entry is then passed through GatherMetaData. Returns null only if deserialization
    /// yields no dictionary.
    /// </summary>
    public static List<MetaDataItem>? ExtractGnssMetaData(GnssPosition p, IAppSettings settings)
    {
        var jsonSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var json = JsonConvert.SerializeObject(p, jsonSettings);

        var kvpList = JsonConvert.DeserializeObject<Dictionary<string, object?>>(json);

        if (kvpList is null)
        {
            return null;
        }

        var metaData = new List<MetaDataItem>();

        foreach (var item in kvpList)
        {
            GatherMetaData(item, metaData, settings);
        }

        return metaData;
    }

    private void OnCurrentPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
    {
        InvalidateDistanceAway(e.Position);
    }

    /// <summary>
    /// Measures from the live position to the parsed coordinate, or to the default point when
    /// nothing has parsed. Imperial switches to miles above 0.8 mi and uses feet below that; metric
    /// switches to kilometers from 1 km. For example, 1200 m shows as "1.200 km away".
    /// </summary>
    private void InvalidateDistanceAway(GnssPosition currentPosition)
    {
        // be defensive here since we can't exactly apologize to the customer for an unhandled exception that they critically needed to see
        if (currentPosition is null)
            return;

        var point = ParsedCoordinate ?? Message.DefaultPoint;

        if (point is null)
            return;

        var distance = currentPosition.DistanceTo(point);

        if (Settings.UnitSystem == UnitSystem.Imperial)
        {
            DistanceAway = distance.Miles > 0.8
                ? $"{distance.Miles:N2} {Unit.Mile.ToShortString()} away"
                : $"{distance.Feet:N1} {Unit.Feet.ToShortString()} away";
        }
        else
        {
            DistanceAway = distance.Kilometers >= 1
                ? $"{distance.Kilometers:N3} {Unit.Kilometer.ToShortString()} away"
                : $"{distance.Meters:N3} {Unit.Meter.ToShortString()} away";
        }

        ShowDistanceAway = true;
    }

    private async Task SelectOk()
    {
        var position = Message.DefaultPoint as GnssPosition;

        _analytics.TrackEvent("Save Manual Coordinate", new Dictionary<string, string>
        {
            { "UnitSystem", Settings.UnitSystem.ToString() },
            { "Ordinate1Name", Ordinate1Name },
            { "Ordinate2Name", Ordinate2Name },
            { "DisplaySrid", Settings.CoordinateSystemSettings?.DisplaySridName ?? string.Empty },
            { "DisplayCoordinateSystem", Settings.CoordinateSystemSettings?.DisplayCoordinateSystem.ToString() ?? string.Empty },
            { "AngularCoordinateFormat", Settings.CoordinateSystemSettings?.AngularCoordinateFormat.ToString() ?? string.Empty },
            { "GPS captured", (position?.Accuracy?.EstimatedHorizontalError is not null).ToString() },
            { "PositionProviderName", position?.PositionProviderName ?? "<none>" }
        });

        // OK is enabled only while there are no validation errors and a coordinate has been parsed.
        Message.ResultCoordinate = ParsedCoordinate!;

        await Message.TryHide().ConfigureAwait(false);
    }

    /// <summary>
    /// Zone text plus "N" or "S" from SelectedHemisphere.
    /// </summary>
    private void UpdateZoneString() => ZoneString = Zone + GetHemisphereIdentifier();

    private string GetHemisphereIdentifier() => SelectedHemisphere switch
    {
        Hemisphere.North => "N",
        _ => "S"
    };

    /// <summary>
    /// Detaches the ErrorsChanged handler attached in the constructor; the reactive subscriptions
    /// are released through DisposeWith.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        ErrorsChanged -= ManualCoordinateViewModel_ErrorsChanged;

        base.Dispose(disposing);
    }

    /// <summary>
    /// Applies only when the display system is UTM. There it requires a non-empty zone string that
    /// CoordinateEntryContext.ParseUtmZone accepts, and it reports the parser's own error text
    /// otherwise.
    /// </summary>
    private class ZoneValidationAttribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(
            object? value,
            ValidationContext validationContext
        )
        {
            if (validationContext.ObjectInstance is not ManualCoordinateViewModel viewModel) 
                return ValidationResult.Success;

            if (viewModel.Settings?.CoordinateSystemSettings.DisplayCoordinateSystem != CoordinateSystemType.Utm)
                return ValidationResult.Success;

            return ValidateUtmZone(validationContext, viewModel);
        }

        private static ValidationResult ValidateUtmZone(ValidationContext validationContext,
            ManualCoordinateViewModel viewModel)
        {
            if (string.IsNullOrEmpty(viewModel.ZoneString))
            {
                return validationContext.CreateValidationResult(StringResources.Validation_UtmZoneRequired);
            }

            var (valid, _, _, error) = CoordinateEntryContext.ParseUtmZone(viewModel.ZoneString);

            return valid
                ? ValidationResult.Success!
                : validationContext.CreateValidationResult(error);
        }
    }

    /// <summary>
    /// Applies the latitude check when no display system is set, or when the display is
    /// latitude/longitude and the project has no SRID or uses WGS84. Otherwise
    /// ValidateAlternateCoordinateSystem decides.
    /// </summary>
    private class Ordinate1Attribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(
            object? value,
            ValidationContext validationContext
        )
        {
            if (validationContext.ObjectInstance is not ManualCoordinateViewModel viewModel)
                return ValidationResult.Success;

            var displayCoordinateSystem = viewModel.Settings?.CoordinateSystemSettings?.DisplayCoordinateSystem;

            if (displayCoordinateSystem is null ||
                (displayCoordinateSystem == CoordinateSystemType.LatitudeLongitude &&
                 viewModel._storage.ProjectSrid is null or SpatialReferenceDirectory.Wgs84Srid))
                return ValidateLatitude(validationContext, viewModel);

            return ValidateAlternateCoordinateSystem(viewModel, validationContext)!;
        }

        private static ValidationResult ValidateLatitude(
            ValidationContext validationContext,
            ManualCoordinateViewModel viewModel)
        {
            if (string.IsNullOrEmpty(viewModel.Ordinate1StringValue))
            {
                return validationContext.CreateValidationResult(StringResources.EnterALatitude);
            }

            // Non-empty text that still parsed to null is a format error. A value outside -90 to
            // 90, such as 91, fails the range check.
            return viewModel.ParsedOrdinate1 switch
            {
                null => validationContext.CreateValidationResult(StringResources.LatitudeValueParseErrorMessage),
                > 90 or < -90 =>
                    validationContext.CreateValidationResult(StringResources.LatitudeValidRangeErrorMessage),
                _ => ValidationResult.Success!
            };
        }

        private ValidationResult? ValidateAlternateCoordinateSystem(
            ManualCoordinateViewModel viewModel,
            ValidationContext validationContext)
        {
            // A geographic display still gets the latitude rules; projected displays only require
            // some text.
            if (viewModel._context.IsDisplayGeographic)
            {
                return ValidateLatitude(validationContext, viewModel)!;
            }

            if (string.IsNullOrEmpty(viewModel.Ordinate1StringValue))
            {
                return validationContext.CreateValidationResult(StringResources.Validation_EnterAValue);
            }

            return ValidationResult.Success!;
        }
    }

    /// <summary>
    /// Mirrors Ordinate1Attribute for the second ordinate, with a longitude range of -180 to 180.
    /// For example, 181 fails the range check, and a projected display only requires non-empty
    /// text.
    /// </summary>
    private class Ordinate2Attribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(
            object? value,
            ValidationContext validationContext
        )
        {
            if (validationContext.ObjectInstance is not ManualCoordinateViewModel viewModel) 
                return ValidationResult.Success;

            var displayCoordinateSystem = viewModel.Settings?.CoordinateSystemSettings?.DisplayCoordinateSystem;

            if (displayCoordinateSystem is null ||
                (displayCoordinateSystem == CoordinateSystemType.LatitudeLongitude &&
                 viewModel._storage.ProjectSrid is null or SpatialReferenceDirectory.Wgs84Srid))
                return ValidateLongitude(validationContext, viewModel);

            return ValidateAlternateCoordinateSystem(viewModel, validationContext);
        }

        private ValidationResult? ValidateAlternateCoordinateSystem(
            ManualCoordinateViewModel viewModel,
            ValidationContext validationContext)
        {
            if (viewModel._context.IsDisplayGeographic)
            {
                return ValidateLongitude(validationContext, viewModel);
            }

            if (string.IsNullOrEmpty(viewModel.Ordinate2StringValue))
            {
                return validationContext.CreateValidationResult(StringResources.Validation_EnterAValue);
            }

            return ValidationResult.Success;
        }

        private static ValidationResult ValidateLongitude(
            ValidationContext validationContext,
            ManualCoordinateViewModel viewModel)
        {
            if (string.IsNullOrEmpty(viewModel.Ordinate2StringValue))
            {
                return validationContext.CreateValidationResult(StringResources.EnterALongitude);
            }

            return viewModel.ParsedOrdinate2 switch
            {
                null => validationContext.CreateValidationResult(StringResources.LongitudeValueParseErrorMessage),
                > 180 or < -180 => validationContext.CreateValidationResult(StringResources.LongitudeValidRangeErrorMessage),
                _ => ValidationResult.Success!
            };
        }
    }
}
