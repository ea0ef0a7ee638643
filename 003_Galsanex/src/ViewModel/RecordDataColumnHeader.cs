/*
 * Builds the column headers used to show record data and to export it. Each header is a menu item
 * keyed by a trait and tagged with a RecordColumnHeaderType, and may also carry a related-trait
 * path and an exploded sub-value index. Headers are created in three ways: from saved (type, id)
 * pairs through CreateFromString, from one record type trait through GetHeaders, or from a whole
 * record type through CreateFormHeader, which also descends into geospatial subsections via
 * AddSubsectionColumns. The Header tuple and GetColumnPathId give the identity that is persisted
 * and that Equals and GetHashCode compare. GetValue follows a header's path from a root record
 * across link traits to reach its record data, and the GetExploded and GetGeo name helpers turn
 * exploded geospatial indexes into column names, adding units where they apply.
 */
using DorneBex.Core.Units;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis.Units;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.ViewModel;

/// <summary>
/// Represents the column that should be displayed in record data during a review/inventory.
/// </summary>
public class RecordDataColumnHeader
    : MenuItem<Trait>
    , IEquatable<RecordDataColumnHeader>
{
    /// <summary>
    /// The default separator between the trait names of a related trait header
    /// </summary>
    public const string DefaultRelatedTraitHeaderSeparator = ":";

    /// <summary>
    /// The separator between the trait names of a related trait header
    /// </summary>
    public static string RelatedTraitHeaderSeparator { get; set; } = DefaultRelatedTraitHeaderSeparator;

    /// <summary>
    /// Column name returned for the WKT index by both the line and the polygon name helpers, so
    /// every WKT column gets the same header text.
    /// </summary>
    public const string WktColumnHeader = "WKT";

    /// <summary>
    /// Backing field for IsToggled, which is changed through SetProperty.
    /// </summary>
    private bool _isToggled;


    /// <summary>
    /// Passes no trait key, so Trait stays null, Weight stays at its default of 1 and the icon
    /// comes only from the argument. When displayName is null, the main constructor falls back to
    /// GetDisplayName without a trait. That fallback gives fixed names for Date, User and
    /// RecordName and throws for ExplodedTrait and RecordMetaData.
    /// </summary>
    public RecordDataColumnHeader(RecordColumnHeaderType type
        , string? displayName
        , AppIcon? icon = null
        , int? explodedIndex = null)
        : this(type
            , null //because the exploded trait id is not the same as the base trait id, we cannot pass in a key here
            , displayName
            , icon
            , null
            , explodedIndex
        )
    {
    }

    /// <summary>
    /// Text uses displayName when it is given and GetDisplayName otherwise. That call runs in the
    /// base initializer, before any check in the body, so its exceptions are raised first.
    /// </summary>
    public RecordDataColumnHeader(RecordColumnHeaderType type
        , Trait? trait
        , string? displayName
        , AppIcon? icon
        , RecordColumnPath? relatedTraitPath = null
        , int? explodedIndex = null)
        : base(action: null, key: trait
            , text: displayName ?? GetDisplayName(type, trait, relatedTraitPath)
        )
    {
        // Type is assigned first because the path and exploded-index checks below read it.
        this.Type = type;

        // GetColumnPathId dereferences Path.First for RelatedTrait headers, so the path must exist
        // from construction.
        if (this.Type == RecordColumnHeaderType.RelatedTrait && relatedTraitPath == null)
        {
            throw new InvalidOperationException($"Related trait path must be set if {nameof(type)} is {nameof(RecordColumnHeaderType.RelatedTrait)}");
        }
        this.Path = relatedTraitPath;

        // Icon fallback order is: explicit argument, then the trait's icon, then the last path
        // node's ParentIcon, then the icon of the path's own trait. If every one is null, Icon
        // keeps its base value.
        icon ??= trait?.GetIcon() ?? this.Path?.Last?.ParentIcon ?? this.Path?.Trait.GetIcon();

        if (icon.HasValue)
        {
            this.Icon = icon.Value;
        }

        // Without a trait, Weight keeps its default of 1.
        if (trait != null)
        {
            this.Weight = InternalGetWeight(trait);
        }

        // This check runs only after the base constructor and the path check, so a RelatedTrait
        // without a path fails before this one.
        if (type == RecordColumnHeaderType.ExplodedTrait && !explodedIndex.HasValue)
            throw new ArgumentNullException(nameof(explodedIndex), "Exploded index required for exploded trait headers");

        this.ExplodedIndex = explodedIndex;
    }

    /// <summary>
    /// This is the trait that is/could be displayed on the right-top of the menu item
    /// </summary>
    public Trait? Trait => this.Key;
    

    /// <summary>
    /// This overrides the name that will be displayed in the CSV
    /// </summary>
    public string? ExportNameOverride { get; set; }

    /// <summary>
    /// The name that will show in the CSV
    /// </summary>
    public string? ResolvedExportName => this.ExportNameOverride ?? this.Trait?.MetaData?.ExportName;

    /// <summary>
    /// This is the important identification info about the column and is stored between launches. For example it is stored in the user's settings.
    /// </summary>
    public (RecordColumnHeaderType Type, string? RecordTypeTraitColumn) Header => 
        (this.Type, this.GetColumnPathId());

    /// <summary>
    /// Fixed at construction; it chooses how the identity, display name and export identifier are
    /// derived.
    /// </summary>
    public RecordColumnHeaderType Type { get; }

    /// <summary>
    /// For RelatedTrait headers this chain of nodes is what GetValue walks. Other header types may
    /// leave it null.
    /// </summary>
    public RecordColumnPath? Path { get; set; }

    /// <summary>
    /// Relative column width. It is 1 unless a trait is given, in which case InternalGetWeight sets
    /// it, for example 2 for a plain string trait or 0.5 for an abbreviated number trait.
    /// </summary>
    public double Weight { get; set; } = 1;

    /// <summary>
    /// Select flips this, and AddSubsectionColumns sets it for geospatial parents that have
    /// subsections. When a Trait-type header is toggled, ToExportableIdentifier uses Text instead
    /// of the export name.
    /// </summary>
    public bool IsToggled
    {
        get => this._isToggled;
        set => this.SetProperty(ref this._isToggled, value);
    }

    /// <summary> This is an index for exploded traits in the CSV, return null if not an exploded trait </summary>
    public int? ExplodedIndex { get; }
    /// <summary>
    /// Two ExplodedTrait headers are equal only when they are the same instance, even if they share
    /// a trait and an index. Any other pair matches on Type, column path id and ExplodedIndex. For
    /// example, two Trait headers for trait id "x" with null indexes are equal even when their
    /// display names differ.
    /// </summary>
    public bool Equals(RecordDataColumnHeader? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        if (this.Type == RecordColumnHeaderType.ExplodedTrait && other.Type == RecordColumnHeaderType.ExplodedTrait)
        {
            return ReferenceEquals(this, other);
        }

        // Equals on the strings compares path ids by value, and two null ids compare equal. So two
        // User headers with no trait are equal.
        if (this.Type == other.Type &&
            Equals(this.GetColumnPathId(), other.GetColumnPathId()) &&
            this.ExplodedIndex == other.ExplodedIndex)
            return true;

        return false;
    }

    /// <summary>
    /// The exact runtime type must match, so an instance of a derived type never equals a base
    /// instance through this override.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return this.Equals((RecordDataColumnHeader)obj);
    }

    /// <summary>
    /// Only Type and the path id are hashed; ExplodedIndex is left out. Any two headers that Equals
    /// treats as equal share both values, so they always get the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = (int)this.Type;
            // For example, type value 2 and id hash h give (2 * 397) ^ h. The unchecked block lets
            // the multiplication wrap on overflow instead of throwing.
            hashCode = (hashCode * 397) ^ (this.GetColumnPathId() != null ? this.GetColumnPathId()!.GetHashCode() : 0);
            return hashCode;
        }
    }
    /// <summary>
    /// Goes through the static object.Equals, which handles null operands before it calls the typed
    /// override.
    /// </summary>
    public static bool operator ==(RecordDataColumnHeader? left, RecordDataColumnHeader? right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(RecordDataColumnHeader? left, RecordDataColumnHeader? right)
    {
        return !Equals(left, right);
    }

    /// <summary>
    /// Raised before a selection takes effect. A handler that sets Handled suppresses both the
    /// toast and the toggle.
    /// </summary>
    public event EventHandler<HandledEventArgs>? PreviewSelect;

    /// <summary>
    /// Used when the menu item is selected; the subscribers get the first say through
    /// PreviewSelect.
    /// </summary>
    protected override async Task Select()
    {
        var args = new HandledEventArgs();

        this.PreviewSelect?.Invoke(this, args);

        if (!args.Handled)
        {
            // Shows the trait name when there is a key. Without a key it shows Text followed by a
            // space, because Key?.Description is null.
            await ToastNotification.Show(this.Key?.Name ?? $"{this.Text} {this.Key?.Description}");
            // The toggle happens only after the toast task completes.
            this.IsToggled = !this.IsToggled;
        }
    }

    /// <summary>
    /// Returns a unique identifier for the trait path if it is a trait or date & time, otherwise null
    /// </summary>
    private string? GetColumnPathId()
    {
        // Gives the persisted id. ExplodedTrait combines the trait id and the index through
        // ExplodedTraitColumnPath. Other types use the trait id, which is null for Date, User and
        // RecordName headers built without a trait.
        if (this.Type == RecordColumnHeaderType.ExplodedTrait)
        {
            return ExplodedTraitColumnPath.ToPathId(this.Key?.Id, this.ExplodedIndex);
        }
        else if (this.Type == RecordColumnHeaderType.RelatedTrait)
        {
            return this.Path!.First.TraitPath; //path to this trait - not end trait
        }

        return this.Key?.Id;
    }

    /// <summary>
    /// Used only when no display name is given. Date, User and RecordName get fixed text.
    /// RelatedTrait uses the last path node's trait name. ExplodedTrait and RecordMetaData refuse,
    /// since their names need the index or the raw column string.
    /// </summary>
    private static string? GetDisplayName(RecordColumnHeaderType type
        , Trait? trait
        , RecordColumnPath? relatedTraitPath = null)
    {
        switch (type)
        {
            case RecordColumnHeaderType.Date:
                return "Date";
            case RecordColumnHeaderType.RelatedTrait:
                return relatedTraitPath?.Last.Trait.Name ?? trait!.Name;
            case RecordColumnHeaderType.User:
                return "User";
            case RecordColumnHeaderType.RecordName:
                return "Name";
            case RecordColumnHeaderType.ExplodedTrait:
                throw new InvalidOperationException("Exploded trait header must have an name set");
            case RecordColumnHeaderType.RecordMetaData:
                throw new InvalidOperationException("Record meta data header names must be set explicitly");
        }

        // Reached for Trait and for any type value not listed above.
        if (trait == null)
        {
            throw new ArgumentOutOfRangeException(nameof(trait)
                , "RecordDataColumnHeader of Type [" + type + "] - 'trait' parameter is required.");
        }

        // The abbreviation is preferred, so a trait with abbreviation "Ht" and name "Height" shows
        // "Ht".
        return trait.MetaData?.Abbreviation ?? trait.Name;
    }


    /// <summary>
    /// Walks Path from its first node, starting at root. Returns null when Path is null, when any
    /// node's trait has no data on the current record, or when a link target can't be found. For a
    /// path A then B: it finds A's data on root, follows A's link to record R, and returns R's data
    /// for B.
    /// </summary>
    public async Task<RecordData?> GetValue(IDataStorage storage, Record root)
    {
        RecordData? result = null;
        if (this.Path != null)
        {
            LinkTraitData? linkTraitData;
            var currentColumn = this.Path.First;
            RecordData? currentRecordData = null;
            Record currentRecord = root;

            Trait? currentTrait;
            do
            {
                currentTrait = currentColumn.Trait;
                // Takes the first data entry on the current record whose Trait equals this node's
                // trait.
                currentRecordData = (await currentRecord.FetchRecordData()).FirstOrDefault(r => r.Trait == currentTrait);

                if (currentRecordData == null)
                {
                    return null;
                }

                // Reaching a null Next ends the loop once the body finishes, so the data found for
                // the last node is what gets returned.
                currentColumn = currentColumn.Next!;

                // Moves to the linked record only when another node follows and this node's data
                // is LinkTraitData on a Link trait. Otherwise the next node is looked up on the
                // same record.
                if (currentColumn != null && currentTrait.DataType == DataType.Link && (linkTraitData = currentRecordData.TraitData as LinkTraitData) != null)
                {
                    // A missing target is logged through the storage logger and turned into a null
                    // result rather than an exception.
                    if ((currentRecord = await linkTraitData.FetchTargetRecord()) == null)
                    {
                        storage.Logger.LogError("Failed to find related record");
                        return null;
                    }
                }

            } while (currentColumn != null);

            // At this point currentRecordData belongs to the last node's trait.
            if (currentTrait != null)
            {
                result = currentRecordData;
            }
        }

        return result;
    }

    /// <summary>
    /// Rebuilds a header from the persisted (type, id) tuple, the same shape as the Header
    /// property. For each type it resolves the trait, name, icon and optional path, then passes
    /// them to the main constructor. The unit system and unit preference are used only for exploded
    /// names.
    /// </summary>
    public static async Task<RecordDataColumnHeader> CreateFromString((RecordColumnHeaderType Type, string RecordTypeTraitColumn) column
        , IDataStorage storage
        , UnitSystem unitSystem
        , UnitPreference unitPreference)
    {
        int? explodedIndex = null;
        Trait? trait;

        string? name;
        AppIcon? icon;
        RecordColumnPath? relatedTraitPath;

        switch (column.Type)
        {
            case RecordColumnHeaderType.Trait:
                // If the lookup finds nothing, name is null and the constructor falls back to
                // GetDisplayName. That throws ArgumentOutOfRangeException because no trait is
                // given.
                trait = await storage.LookupAsync<Trait>(column.RecordTypeTraitColumn);

                name = trait?.MetaData?.Abbreviation ?? trait?.Name;
                relatedTraitPath = null;
                icon = trait?.GetIcon();
                break;
            case RecordColumnHeaderType.Date:
                // A Date column may carry a trait id. Without one, the header keeps the text
                // "Date".
                trait = column.RecordTypeTraitColumn == null
                    ? null
                    : await storage.LookupAsync<Trait>(column.RecordTypeTraitColumn);
                name = trait?.Name ?? "Date";
                relatedTraitPath = null;
                icon = AppIcon.FileCircleCheck;
                break;
            // The id string is a delimited list of trait ids. It becomes a chain of nodes whose
            // trait names are joined with RelatedTraitHeaderSeparator; for example, nodes named
            // "Plot" and "Owner" give "Plot:Owner" with the default separator.
            case RecordColumnHeaderType.RelatedTrait:
                var recordTypeTraitNames = column.RecordTypeTraitColumn;
                relatedTraitPath = await ToColumnPath(recordTypeTraitNames
                    , storage);
                trait = relatedTraitPath.Last.Trait;
                name = null;
                var columnPath = relatedTraitPath.First;
                // The loop stops at the end of the chain or at the first node whose trait is null,
                // so names after such a node are left out.
                while (columnPath?.Trait != null)
                {
                    if (name == null)
                    {
                        name = columnPath.Trait.Name;
                    }
                    else
                    {
                        name += RelatedTraitHeaderSeparator + columnPath.Trait.Name;
                    }

                    columnPath = columnPath.Next;
                }

                icon = trait.GetIcon();
                break;
            case RecordColumnHeaderType.User:
                relatedTraitPath = null;
                trait = null;
                name = "User";
                icon = AppIcon.User;
                break;
            case RecordColumnHeaderType.RecordName:
                relatedTraitPath = null;
                trait = null;
                name = "Name";
                icon = AppIcon.Barcode;
                break;
            // A column string that can't be parsed into a trait id and an index throws
            // InvalidOperationException. CreateFormHeader logs that and skips the column.
            case RecordColumnHeaderType.ExplodedTrait:
                relatedTraitPath = null;
                if (ExplodedTraitColumnPath.TryParse(column.RecordTypeTraitColumn, out var traitId, out var index))
                {
                    trait = await storage.LookupAsync<Trait>(traitId);
                    icon = trait?.GetIcon();
                    // GetExplodedTraitName appends units from the passed unit system and
                    // preference, so the same saved column can read differently under Imperial and
                    // metric.
                    name = GetExplodedTraitName(index, trait!, unitSystem, unitPreference);
                    explodedIndex = index;
                    
                    break;
                }
                else
                    throw new InvalidOperationException("Cannot determine exploded trait index from " + column.RecordTypeTraitColumn);

            case RecordColumnHeaderType.RecordMetaData:
                trait = null;
                icon = null;
                relatedTraitPath = null;
                // The index is decoded from the raw string, and the same raw string becomes the
                // header text.
                explodedIndex = RecordMetaDataExplodedIndex.FromString(column.RecordTypeTraitColumn);
                name = column.RecordTypeTraitColumn;
                break;

            default:
                // Any type value not handled above.
                throw new ArgumentOutOfRangeException();
        }

        return new RecordDataColumnHeader(column.Type
            , trait
            , name
            , icon
            , relatedTraitPath
            , explodedIndex
        );
    }

    /// <summary>
    /// Only geospatial traits are accepted, and the trait's ValueType picks the point, polygon or
    /// line helper. Any other value type throws InvalidOperationException.
    /// </summary>
    public static string GetExplodedTraitName(int index, Trait trait, UnitSystem unitSystem, UnitPreference unitPreference)
    {
        if (trait != null && trait.DataType != DataType.GeoSpatial)
        {
            throw new InvalidOperationException($"Unsupported exploded trait data type: {trait.DataType} value type: {trait.ValueType}");
        }

        return trait.ValueType switch
        {
            (int)TraitValueTypes.GeoSpatialValueTypes.Point => GetExplodedPointTraitNameAndUnit(index, unitSystem),
            (int)TraitValueTypes.GeoSpatialValueTypes.Polygon => GetExplodedPolygonTraitName(index, unitSystem, unitPreference),
            (int)TraitValueTypes.GeoSpatialValueTypes.Line => GetExplodedLineTraitName(index, unitSystem, unitPreference),
            _ => throw new InvalidOperationException($"Unsupported exploded trait value type: {trait?.ValueType}"),
        };
    }

    /// <summary>
    /// Perimeter uses the distance unit and Area uses the area unit, both chosen from the user's
    /// preference and unit system. Each is rendered as the resource text followed by the short unit
    /// in parentheses. WKT gets the shared header, and an unknown index gets Column_Unknown instead
    /// of throwing.
    /// </summary>
    private static string GetExplodedPolygonTraitName(int index, UnitSystem unitSystem, UnitPreference unitPreference)
    {
        switch ((GeoPolygonExplodedIndexes)index)
        {
            case GeoPolygonExplodedIndexes.Perimeter:
                var perimeterUnit = unitPreference.UnitPreferenceDistance.GetDistanceUnits(unitSystem);
                return StringResources.Column_Perimeter + " (" + perimeterUnit.ToShortString() + ")";
            case GeoPolygonExplodedIndexes.Area:
                var areaUnit = unitPreference.UnitPreferenceArea.GetAreaUnit(unitSystem);
                return StringResources.Column_Area + " (" + areaUnit.ToShortString() + ")";
            case GeoPolygonExplodedIndexes.WKT:
                return RecordDataColumnHeader.WktColumnHeader;
            default:
                return StringResources.Column_Unknown;
        }
    }

    /// <summary>
    /// Distance gets the preferred distance unit in parentheses, and WKT gets the shared header.
    /// Other indexes return Column_Unknown.
    /// </summary>
    private static string GetExplodedLineTraitName(int index, UnitSystem unitSystem, UnitPreference unitPreference)
    {
        switch ((GeoLineExplodedIndexes)index)
        {
            case GeoLineExplodedIndexes.Distance:
                var unit = unitPreference.UnitPreferenceDistance.GetDistanceUnits(unitSystem);
                return StringResources.Column_Distance + " (" + unit.ToShortString() + ")";
            case GeoLineExplodedIndexes.WKT:
                return RecordDataColumnHeader.WktColumnHeader;
            default:
                return StringResources.Column_Unknown;
        }
    }

    /// <summary>
    /// The base name comes from GetGeoPointExplodedTraitName, which throws for an unlisted index
    /// before this switch is reached. Units depend only on the unit system, not on the preference.
    /// </summary>
    private static string GetExplodedPointTraitNameAndUnit(int index, UnitSystem unitSystem)
    {
        var name = GetGeoPointExplodedTraitName(index);

        switch ((GeoPointExplodedIndexes)index)
        {
            // For example, Altitude under Imperial becomes "Elevation" followed by the short text
            // of Unit.Feet in parentheses.
            case GeoPointExplodedIndexes.Altitude:
                if (unitSystem == UnitSystem.Imperial)
                    return name + " (" + Unit.Feet.ToShortString() + ")";
                else
                    return name + " (" + Unit.Meter.ToShortString() + ")";

            case GeoPointExplodedIndexes.Speed:
                if (unitSystem == UnitSystem.Imperial)
                    return name + " (" + Unit.MilesPerHour.ToShortString() + ")";
                else
                    return name + " (" + Unit.KilometersPerHour.ToShortString() + ")";

            // These height and accuracy values share the altitude rule: feet under Imperial,
            // meters otherwise.
            case GeoPointExplodedIndexes.Ehe:
            case GeoPointExplodedIndexes.VerticalAccuracy:
            case GeoPointExplodedIndexes.GeoidHeight:
            case GeoPointExplodedIndexes.AntennaHeight:
            case GeoPointExplodedIndexes.EllipsoidalHeight:
            case GeoPointExplodedIndexes.RawZ:
                if (unitSystem == UnitSystem.Imperial)
                    return name + " (" + Unit.Feet.ToShortString() + ")";
                else
                    return name + " (" + Unit.Meter.ToShortString() + ")";

            // Values such as Latitude, Heading or PDOP carry no unit suffix.
            default:
                return name;
        }
    }

    /// <summary>
    /// Reverse lookup from a column name. Both "Altitude" and "Elevation" map to Altitude, and both
    /// "Accuracy" and "EHE" map to Ehe. Any other name is compared against each enum value's
    /// display name and its member name, and null is returned when nothing matches.
    /// </summary>
    public static GeoPointExplodedIndexes? GetGeoPointExplodedTraitIndex(string name)
    {
        return name switch
        {
            "Latitude" => GeoPointExplodedIndexes.Latitude,
            "Longitude" => GeoPointExplodedIndexes.Longitude,
            "Altitude" or "Elevation" => GeoPointExplodedIndexes.Altitude,
            "Speed" => GeoPointExplodedIndexes.Speed,
            "Heading" => GeoPointExplodedIndexes.Heading,
            "Accuracy" or "EHE" => GeoPointExplodedIndexes.Ehe,
            _ => Enumerable
              .OfType<GeoPointExplodedIndexes>(Enum.GetValues(typeof(GeoPointExplodedIndexes)))
              .ToList()
              .Cast<GeoPointExplodedIndexes?>()
              .FirstOrDefault(v => GetGeoPointExplodedTraitName((int)v!.Value) == name || v.ToString() == name)
        };
    }

    /// <summary>
    /// Dispatches on the runtime enum type. Convert.ToInt32 gives the underlying value, so
    /// GeoLineExplodedIndexes.WKT is passed to the line helper as its integer.
    /// </summary>
    public static string GetGeoExplodedTraitName<T>(T explodedIndex) where T : Enum
    {
        int indexValue = Convert.ToInt32(explodedIndex);

        return explodedIndex switch
        {
            GeoPointExplodedIndexes => GetGeoPointExplodedTraitName(indexValue),
            GeoLineExplodedIndexes => GetGeoLineExplodedTraitName(indexValue),
            GeoPolygonExplodedIndexes => GetGeoPolygonExplodedTraitName(indexValue),
            _ => throw new ArgumentOutOfRangeException(nameof(explodedIndex), explodedIndex, "Unsupported exploded GeoSpatial index type")
        };
    }

    /// <summary>
    /// Altitude is shown as "Elevation" and Ehe as "Accuracy", matching the aliases accepted by
    /// GetGeoPointExplodedTraitIndex. Some names are literals, others localized resources, and an
    /// unlisted index throws ArgumentOutOfRangeException.
    /// </summary>
    public static string GetGeoPointExplodedTraitName(int index)
    {
        return (GeoPointExplodedIndexes)index switch
        {
            GeoPointExplodedIndexes.Latitude => "Latitude",
            GeoPointExplodedIndexes.Longitude => "Longitude",
            GeoPointExplodedIndexes.Altitude => "Elevation",
            GeoPointExplodedIndexes.Speed => "Speed",
            GeoPointExplodedIndexes.Heading => "Heading",
            GeoPointExplodedIndexes.Ehe => "Accuracy",
            GeoPointExplodedIndexes.MagneticHeading => StringResources.ColumnHeader_MagneticHeading,
            GeoPointExplodedIndexes.VerticalAccuracy => StringResources.ColumnHeader_VerticalAccuracy,
            GeoPointExplodedIndexes.Timestamp => "Timestamp",
            GeoPointExplodedIndexes.FixType => StringResources.ColumnHeader_FixType,
            GeoPointExplodedIndexes.FixQuality => "Fix Quality",
            GeoPointExplodedIndexes.CorrectionAge => StringResources.ColumnHeader_CorrectionAge,
            GeoPointExplodedIndexes.NumberOfSatellites => StringResources.ColumnHeader_NumberOfSatellites,
            GeoPointExplodedIndexes.PDop => "PDOP",
            GeoPointExplodedIndexes.HDop => "HDOP",
            GeoPointExplodedIndexes.VDop => "VDOP",
            GeoPointExplodedIndexes.AveragedPositions => StringResources.ColumnHeader_AveragedCount,
            GeoPointExplodedIndexes.GeoidHeight => StringResources.ColumnHeader_GeoidHeight,
            GeoPointExplodedIndexes.AntennaHeight => StringResources.ColumnHeader_HeightOffset,
            GeoPointExplodedIndexes.ProviderName => StringResources.ColumnHeader_ProviderName,
            GeoPointExplodedIndexes.ProviderType => StringResources.ColumnHeader_ProviderType,
            GeoPointExplodedIndexes.EllipsoidalHeight => StringResources.ColumnHeader_EllipsoidalHeight,
            GeoPointExplodedIndexes.GeoidModelName => StringResources.ColumnHeader_GeoidModelName,
            GeoPointExplodedIndexes.DifferentialStationId => StringResources.ColumnHeader_DifferentialStationId,
            GeoPointExplodedIndexes.CorrectionSource => StringResources.ColumnHeader_CorrectionSource,
            GeoPointExplodedIndexes.Srid => StringResources.ColumnHeader_Srid,
            GeoPointExplodedIndexes.RawX => StringResources.ColumnHeader_RawX,
            GeoPointExplodedIndexes.RawY => StringResources.ColumnHeader_RawY,
            GeoPointExplodedIndexes.RawZ => StringResources.ColumnHeader_RawZ,
            GeoPointExplodedIndexes.AverageTimeSeconds => StringResources.ColumnHeader_AverageTimeSeconds,

            _ => throw new ArgumentOutOfRangeException(nameof(index), index, "Unsupported exploded GeoSpatial Point index")
        };
    }

    /// <summary>
    /// Unlike GetExplodedLineTraitName, this adds no units and throws for an unknown index instead
    /// of returning Column_Unknown.
    /// </summary>
    public static string GetGeoLineExplodedTraitName(int index)
    {
        return (GeoLineExplodedIndexes)index switch
        {
            GeoLineExplodedIndexes.Distance => StringResources.Column_Distance,
            GeoLineExplodedIndexes.WKT => RecordDataColumnHeader.WktColumnHeader,
            _ => throw new ArgumentOutOfRangeException(nameof(index), index, "Unsupported exploded GeoSpatial Line index")
        };
    }

    /// <summary>
    /// Unlike GetExplodedPolygonTraitName, this adds no units and throws for an unknown index.
    /// </summary>
    public static string GetGeoPolygonExplodedTraitName(int index)
    {
        return (GeoPolygonExplodedIndexes)index switch
        {
            GeoPolygonExplodedIndexes.Perimeter => StringResources.Column_Perimeter,
            GeoPolygonExplodedIndexes.Area => StringResources.Column_Area,
            GeoPolygonExplodedIndexes.WKT => RecordDataColumnHeader.WktColumnHeader,
            _ => throw new ArgumentOutOfRangeException(nameof(index), index, "Unsupported exploded GeoSpatial Polygon index")
        };
    }

    /// <summary>
    /// Every branch of GetHeaders that returns yields exactly one header, so this takes that
    /// header. Unsupported types still throw from GetHeaders.
    /// </summary>
    public static async Task<RecordDataColumnHeader> FromRecordTypeTrait(RecordTypeTrait recordTypeTrait
        , UnitSystem unitSystem
        , UnitPreference unitPreference
        , IDataStorage storage)
    {
        var headers = await GetHeaders(recordTypeTrait, storage, unitSystem, unitPreference, true);

        return headers.FirstOrDefault()!;
    }
    
    /// <summary>
    /// Builds the header for one record type trait. The text prefers the trait's abbreviation,
    /// except for User and RecordName, which get fixed names and icons matching CreateFromString.
    /// </summary>
    public static async Task<IList<RecordDataColumnHeader>> GetHeaders(RecordTypeTrait recordTypeTrait
        , IDataStorage storage
        , UnitSystem unitSystem
        , UnitPreference unitPreference
        , bool forceSingleColumn = false)
    {
        //get the headers for this file
        var name = recordTypeTrait.Trait?.MetaData?.Abbreviation ?? recordTypeTrait.Trait?.Name;

        // When RecordTypeId is set, the record type is reloaded from storage instead of using the
        // navigation property.
        var recordType = recordTypeTrait.RecordType;
        if (recordTypeTrait.RecordTypeId != null)
        {
            recordType = await storage.LookupAsync<RecordType>(recordTypeTrait.RecordTypeId);
        }

        switch (recordTypeTrait.RecordTypeTraitType)
        {
            case RecordColumnHeaderType.Trait:
                return new[]
                {
                    new RecordDataColumnHeader(RecordColumnHeaderType.Trait, recordTypeTrait.Trait, name, recordTypeTrait.GetIcon(), null,null)
                };

            case RecordColumnHeaderType.Date:
                return new[]
                {
                    new RecordDataColumnHeader(RecordColumnHeaderType.Date, null, name, recordTypeTrait.GetIcon(), null, null)
                };

            // Finds this trait among the record type's traits; Single throws if none or several
            // match. Its RelatedTo chain of trait ids is joined into a path string and resolved,
            // then wrapped in a new node holding the last trait, the first node, index 0 and this
            // trait's id.
            case RecordColumnHeaderType.RelatedTrait:

                var recordTraitIds = recordTypeTrait.TraitId;
                var relatedTo = (recordType == null ? null : await recordType.FetchRecordTypeTraits())?.Single(r => r.TraitId == recordTraitIds)
                    .RelatedTo;
                // Also reached when the record type can't be resolved, since the lookup then
                // yields null.
                if (relatedTo == null)
                {
                    throw new InvalidOperationException($"Unable to perform link lookup ({recordTypeTrait}");
                }
                var recordTypeTraitPath = await ToColumnPath(string.Join(RecordColumnPath.TraitDelimiter, relatedTo.Select(t => t.TraitId))
                    , storage);
                var relatedTraitPath = new RecordColumnPath(recordTypeTraitPath.Last.Trait
                    , recordTypeTraitPath.First
                    , (index: 0u, traitId: recordTypeTrait.TraitId));

                return new List<RecordDataColumnHeader>
                {
                    new RecordDataColumnHeader(RecordColumnHeaderType.RelatedTrait, relatedTraitPath.Last.Trait, name, recordTypeTrait.GetIcon(), relatedTraitPath, null)
                };

            case RecordColumnHeaderType.User:
                return new[]
                {
                    new RecordDataColumnHeader(RecordColumnHeaderType.User, null, "User", AppIcon.User, null, null)
                };

            case RecordColumnHeaderType.RecordName:
                return new[]
                {
                    new RecordDataColumnHeader(RecordColumnHeaderType.RecordName, null, "Name", AppIcon.Barcode, null, null)
                };
            // ExplodedTrait and RecordMetaData are not built from a record type trait.
            default:
                throw new InvalidOperationException($"Unsupported RecordTypeTraitType: {recordTypeTrait.RecordTypeTraitType}");
        }
    }

    /// <summary>
    /// Point traits get five indexes in this order: Latitude, Longitude, Ehe, AveragedPositions,
    /// Altitude. Polygon and line traits get 0 up to their enum's member count minus 1, for example
    /// 0, 1, 2 for three members. A non-geospatial trait, or one with no value type, gets an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<int> GetDefaultExplodedIndexes(Trait trait)
    {
        if (trait is { DataType: DataType.GeoSpatial, ValueType: { } valueType })
        {
            return (TraitValueTypes.GeoSpatialValueTypes)valueType switch
            {
                TraitValueTypes.GeoSpatialValueTypes.Point => [(int)GeoPointExplodedIndexes.Latitude, (int)GeoPointExplodedIndexes.Longitude, (int)GeoPointExplodedIndexes.Ehe, (int)GeoPointExplodedIndexes.AveragedPositions, (int)GeoPointExplodedIndexes.Altitude],
                TraitValueTypes.GeoSpatialValueTypes.Polygon => [.. Enumerable.Range(0, System.Enum.GetValues<GeoPolygonExplodedIndexes>().Length)],
                TraitValueTypes.GeoSpatialValueTypes.Line => [.. Enumerable.Range(0, System.Enum.GetValues<GeoLineExplodedIndexes>().Length)],
                _ => [],
            };
        }

        return [];
    }

    /// <summary>
    /// Same weight table the constructor applies through Weight, exposed for a record type trait.
    /// </summary>
    public static double GetWeight(RecordTypeTrait recordTypeTrait)
    {
        return InternalGetWeight(recordTypeTrait.Trait);
    }

    /// <summary>
    /// Maps data type to relative width. Strings get 2, or 2.5 for multiline text. Numbers and
    /// bools get 0.75, or 0.5 when abbreviated. Select lists get 1, or 0.65 when abbreviated.
    /// DateTime gets 1.25, geospatial 1.5, link 1.6, attachment 2, and anything else 1.
    /// </summary>
    private static double InternalGetWeight(Trait trait)
    {
        double w;
        switch (trait.DataType)
        {
            case DataType.String:
                switch ((TraitValueTypes.StringValueTypes?)trait.ValueType)
                {
                    default:
                        w = 2d;
                        break;
                    case TraitValueTypes.StringValueTypes.MultilineText:
                        w = 2.5;
                        break;
                }

                break;
            case DataType.Number:
                w = trait.MetaData?.Abbreviation == null
                    ? 0.75d
                    : 0.5; //truncated
                break;
            case DataType.SelectList:
                w = trait.MetaData?.Abbreviation == null
                    ? 1.0d
                    : 0.65d; //truncated
                break;
            case DataType.Bool:
                w = trait.MetaData?.Abbreviation == null
                    ? 0.75d
                    : 0.5;//truncated
                break;
            case DataType.DateTime:
                // Every DateTime value type falls into the default case, so all of them get 1.25.
                switch ((TraitValueTypes.DateTimeValueTypes?)trait.ValueType)
                {
                    default:
                        w = 1.25;
                        break;
                }

                break;
            case DataType.GeoSpatial:
                w = 1.5;
                break;
            case DataType.Link:
                w = 1.6;
                break;
            case DataType.Attachment:
                w = 2.0d;
                break;
            default:
                w = 1.0d;
                break;
        }

        return w;
    }

    /// <summary>
    /// Splits the string into trait ids with GetTraitIdsFromPathString and looks up each trait in
    /// order, returning the head node. The do-while dequeues at least once, so an empty id list
    /// makes Queue.Dequeue throw InvalidOperationException. A lookup that finds nothing puts a null
    /// trait into its node.
    /// </summary>
    public static async Task<RecordColumnPath> ToColumnPath(string traitPathString, IDataStorage storage)
    {
        var traitPath = new Queue<string>(RecordColumnPath.GetTraitIdsFromPathString(traitPathString));

        RecordColumnPath? previous = null;
        RecordColumnPath? first = null;
        do
        {
            var currentTraitId = traitPath.Dequeue();
            var trait = await storage.LookupAsync<Trait>(currentTraitId);

            if (first == null)
            {
                // The head node is created with no previous node and is what the method returns.
                first = new RecordColumnPath(trait, null);
            }
            else
            {
                previous = new RecordColumnPath(trait, previous);
                // Each later node is built with the prior node as its second argument, then
                // attached as Next of the chain's current Last, which keeps the links in input
                // order.
                first.Last.Next = previous;
            }
        } while (traitPath.Count > 0);

        return first;
    }

    /// <summary>
    /// Same chaining as the string overload but with traits already loaded, so no storage lookups
    /// happen. An empty array returns null.
    /// </summary>
    public static RecordColumnPath ToColumnPath(params Trait[] traits)
    {
        RecordColumnPath? previous = null;
        RecordColumnPath? first = null;
        foreach (var trait in traits)
        {
            if (first == null)
            {
                first = new RecordColumnPath(trait, null);
            }
            else
            {
                previous = new RecordColumnPath(trait, previous);
                first.Last.Next = previous;
            }
        }

        return first!;
    }

    /// <summary>
    /// Turns the traits into a path string and parses it again, so every trait is looked up afresh
    /// from storage.
    /// </summary>
    public static async Task<RecordColumnPath> ToColumnPath(IDataStorage storage, Trait trait, params Trait[] traits)
    {
        var traitPathString = RecordColumnPath.ToTraitPathString(trait, traits);

        return await ToColumnPath(traitPathString, storage);
    }

    /// <summary>
    /// With no record type it logs an error and returns null. Otherwise it builds headers for all
    /// of the record type's traits, with no saved columns and no filter column.
    /// </summary>
    public static async Task<List<RecordDataColumnHeader>> CreateFormHeader(IDataStorage storage
        , UnitSystem unitSystem
        , UnitPreference unitPreference
        , RecordType? recordType)
    {
        if (recordType == null)
        {
            storage.Logger.LogError("Record type was not specified when creating column headers");
            return null!;
        }

        return await CreateFormHeader(true, null, recordType, storage, unitSystem, unitPreference, null);
    }

    /// <summary>
    /// Resolves the trait when the navigation property is empty, then starts the recursion with the
    /// trait's abbreviation as the name prefix, which may be null.
    /// </summary>
    private static async Task AddSubsectionColumns(IDataStorage storage, RecordTypeTrait recordTypeTrait, ICollection<RecordDataColumnHeader> headers)
    {
        var trait = recordTypeTrait.Trait
            ?? await storage.LookupAsync<Trait>(recordTypeTrait.TraitId!);

        await AddSubsectionColumns(storage, headers, trait, trait.MetaData?.Abbreviation);
    }

    /// <summary>
    /// Recursive walk for a geospatial trait that has a related record type: it descends into each
    /// geospatial or link trait of that type, extending both the name and the path. Headers are
    /// added only in nested calls, where currentPath is set; the top-level call only toggles the
    /// parent.
    /// </summary>
    private static async Task AddSubsectionColumns(IDataStorage storage, ICollection<RecordDataColumnHeader> headers, Trait trait, string? recordTypeTraitName = null, RecordColumnPath? currentPath = null)
    {
        // When trait is null, it is reloaded from the trait of currentPath.
        trait = trait
            ?? await storage.LookupAsync<Trait>(currentPath!.Trait!.Id!)!;

        switch (trait.DataType)
        {
            // Only geospatial traits with a related record type are expanded. Everything else goes
            // straight to the path step below.
            case DataType.GeoSpatial when trait.RelatedRecordType != null:
                // A header for this trait, if already in the list, is toggled.
                var subsectionHeader = headers.FirstOrDefault(f => f.Trait?.Id == trait.Id);
                if (subsectionHeader != null)
                {
                    subsectionHeader.IsToggled = true;
                }

                var currentTemplate = trait.RelatedRecordType;
                if (currentTemplate != null)
                {
                    var currentTraits = (await currentTemplate.FetchRecordTypeTraits()).Select(t => t.Trait!);

                    if (currentTraits?.Any() == true)
                    {
                        foreach (var subsection in currentTraits)
                        {
                            if (subsection.DataType is DataType.GeoSpatial or DataType.Link)
                            {

                                // The name gets a colon prefix: parent "Plot" and subsection
                                // "Corner" give "Plot:Corner", and with no parent name just
                                // "Corner". The path string appends this trait's id and the
                                // subsection's id to the current path.
                                await AddSubsectionColumns(storage, headers, subsection, (recordTypeTraitName != null ? recordTypeTraitName + ":" : null) + subsection.Name
                                    , await ToColumnPath(currentPath?.TraitPath
                                      + $"{RecordColumnPath.TraitDelimiter}{trait.Id}{RecordColumnPath.TraitDelimiter}{subsection.Id}", storage)
                                );
                            }
                        }
                    }
                }

                break;
        }

        // The top-level call passes no path, so it never adds headers itself.
        if (currentPath != null)
        {
            // Collects the record type traits of every record type containing this trait, then
            // takes the first one whose trait name equals the composed name.
            var recordTypeTrait = (await Task.WhenAll((await storage.RecordTypesWithTrait(trait)).Select(r => r.FetchRecordTypeTraits())))
                .SelectMany(r => r)
                .FirstOrDefault(t => t.GetTraitName() == recordTypeTraitName);

            if (recordTypeTrait != null)
            {
                // Stops when a header already uses this trait as its key, so a trait reached twice
                // is added only once.
                if (headers.Any(h => h.Key == recordTypeTrait.Trait))
                {
                    return;
                }

                // First header: a RelatedTrait header whose path is a single node for the
                // subsection trait itself.
                var currentAdd = new RecordDataColumnHeader(RecordColumnHeaderType.RelatedTrait, recordTypeTrait.Trait, displayName: recordTypeTraitName, recordTypeTrait.GetIcon(), new RecordColumnPath(recordTypeTrait.Trait, null, null), null);
                headers.Add(currentAdd);
                var recordType = await storage.LookupAsync<RecordType>(recordTypeTrait.RecordTypeId!);
                // Second path: the current path extended by this record type trait's id.
                var rtHeader = currentPath.TraitPath + $"{RecordColumnPath.TraitDelimiter}{recordTypeTrait.TraitId}";
                var rtPath = await ToColumnPath(rtHeader, storage);

                // Checks whether the last trait of that path is flagged as the record date in its
                // own record type.
                var isRecordDateSubsection = (await recordType!.FetchRecordTypeTraits()).Select(t => t.Trait)
                    .Any(t => t?.MetaData?.DateMetaData?.IsRecordDate == true && t.Id == rtPath.Last.Trait.Id);

                if (!isRecordDateSubsection) /// if trait is RectordDate don't create column for its subsections
                {
                    // Wrapped like the RelatedTrait case in GetHeaders: the last trait, the first
                    // node, index 0 and the trait id. Both headers share the same display name.
                    var relatedTraitPath = new RecordColumnPath(rtPath.Last.Trait, rtPath.First, (0, recordTypeTrait.TraitId));
                    headers.Add(new RecordDataColumnHeader(RecordColumnHeaderType.RelatedTrait, relatedTraitPath.Last.Trait, displayName: recordTypeTraitName, recordTypeTrait.GetIcon(), relatedTraitPath, null));
                }
            }
        }
    }


    /// <summary>
    /// Primarily for use in the record form as a header for
    /// geospatial columns (Point, Line, Polygon). A report's header (recordDateColumn) takes the
    /// record-date field as its Date column, whose value is the record's date.
    /// </summary>
    public static async Task<List<RecordDataColumnHeader>> CreateFormHeader(bool includeAllRecordTypeTraits
        , (RecordColumnHeaderType Type, string RecordTypeTraitColumn)[] columns
        , RecordType rootRecordType
        , IDataStorage storage
        , UnitSystem unitSystem
        , UnitPreference unitPreference
        , RecordColumnPath? filterByColumn
        , bool recordDateColumn = false)
    {
        // Saved columns come first, in their given order, and are followed by the record type's
        // traits.
        var result = new List<RecordDataColumnHeader>();

        if (columns != null)
        {
            // A column that fails with InvalidOperationException is logged and skipped. Any other
            // exception propagates to the caller.
            foreach (var column in columns)
            {
                try
                {
                    var header = await CreateFromString(column, storage, unitSystem, unitPreference);
                    result.Add(header);
                }
                catch (InvalidOperationException ex)
                {
                    storage.Logger.LogError($"Unable to add header {column} ({ex.Message})");
                }
            }
        }

        // Adds every root record type trait whose id doesn't match a trait already in the list,
        // each followed by its subsection columns.
        if (includeAllRecordTypeTraits)
        {
            if (filterByColumn != null)
            {
                // Only a warning; both options are still applied.
                storage.Logger.LogWarning("Header for exports should not use both includeAllRecordTypeTraits and filterByColumn to avoid duplicates & unnecessary overhead");
            }

            foreach (var recordTypeTrait in await rootRecordType.FetchRecordTypeTraits())
            {
                if (result.FirstOrDefault(f => f.Key?.Id == recordTypeTrait.TraitId) != null)
                {
                    //already imported (or guest ids) - don't add duplicates
                    continue;
                }

                // Each trait's own column comes first; the subsection columns below expand it.
                var trait = recordTypeTrait.Trait ?? await storage.LookupAsync<Trait>(recordTypeTrait.TraitId!);
                // With recordDateColumn the header keeps the record type trait's own type, so a
                // Date entry becomes a Date column. No icon is passed, so the constructor derives
                // it from the trait.
                result.Add(new RecordDataColumnHeader(recordDateColumn ? recordTypeTrait.RecordTypeTraitType : RecordColumnHeaderType.Trait, trait, recordTypeTrait.GetTraitName(), null));
                // Subsection headers are appended right after their parent, and they can toggle
                // the parent added just above.
                await AddSubsectionColumns(storage, recordTypeTrait, result);
            }
        }

        return result;
    }

    /// <summary>
    /// Produces the column identifier used in exports. It starts from Text, and every path except
    /// the early returns ends in ReservedDatabase.NormalizeIdentifier.
    /// </summary>
    public string ToExportableIdentifier()
    {
        var header = this.Text;

        switch (this.Type)
        {
            case RecordColumnHeaderType.Trait:
                // An untoggled Trait header prefers ExportNameOverride, then the trait's export
                // name, then the trait name.
                if (this.Trait != null && !this.IsToggled)
                    header = this.ResolvedExportName ?? this.Trait.Name;
                break;

            case RecordColumnHeaderType.RecordName:
                // Returned as is, without normalization.
                return "record_name";

            case RecordColumnHeaderType.RecordMetaData:
                if (this.ExplodedIndex.HasValue)
                {
                    // The metadata index is turned back into its string and returned without
                    // normalization. Without an index the header text is normalized instead.
                    return RecordMetaDataExplodedIndex.ToString(this.ExplodedIndex.Value);
                }
                break;

            // These types export their display text.
            case RecordColumnHeaderType.Date:
            case RecordColumnHeaderType.RelatedTrait:
            case RecordColumnHeaderType.User:
            case RecordColumnHeaderType.ExplodedTrait:
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        return ReservedDatabase.NormalizeIdentifier(header);
    }

    /// <summary>
    /// True for a non-exploded header of a geospatial trait when the list also has an exploded
    /// header for the same trait id. It is also true when no list is given. For example, a Point
    /// header next to its Latitude exploded header is redundant.
    /// </summary>
    public bool IsRedundantGeospatialTrait(IEnumerable<RecordDataColumnHeader>? allHeaders)
    {
        if (this.Trait is not { DataType: DataType.GeoSpatial })
            return false;

        if (this.Type == RecordColumnHeaderType.ExplodedTrait)
            return false;

        if (allHeaders != null)
        {
            bool hasGeospatialTrait = allHeaders.Any(h => h.Type == RecordColumnHeaderType.ExplodedTrait && h.Trait?.Id == this.Trait?.Id);
            if (!hasGeospatialTrait)
                return false;
        }

        return true;
    }

    /// <summary>
    /// True only for line or polygon traits whose ExplodedIndex equals that shape's WKT index.
    /// Point traits, non-geospatial traits and headers without an index always give false.
    /// </summary>
    public bool IsWktHeader()
    {
        if (this.Trait is { DataType: DataType.GeoSpatial })
        {
            if (this.Trait.ValueType == (int)TraitValueTypes.GeoSpatialValueTypes.Line)
            {
                return this.ExplodedIndex == (int)GeoLineExplodedIndexes.WKT;
            }
            else if (this.Trait.ValueType == (int)TraitValueTypes.GeoSpatialValueTypes.Polygon)
            {
                return this.ExplodedIndex == (int)GeoPolygonExplodedIndexes.WKT;
            }
        }

        return false;
    }
}
