/*
 * Provides the shared base for editors of a geospatial trait value (point, line, polygon, or one
 * item of an array), with the concrete shape supplied by subclasses through the abstract Geometry
 * property. The static Create and CreateArrayValue factories choose the subclass from a requested
 * type or from the stored data's shape. A Geometry change notification pushes the new shape into a
 * lazily built ScreenGeometryViewModel and raises a change for Altitude. The move command opens a
 * map workspace, lets the user capture a new shape, then writes it back into Geometry, the trait
 * data and the record. Editors inside an edit-record screen subscribe to geolocator position
 * updates on load and unsubscribe on dispose.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.Units;
using DorneBex.DataSync.IO; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Map; using Galsanex;
using Galsanex.ViewModel.Workspaces;
using Point2D = GARRINIX.Geometry.Point2D;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// Subclasses supply Geometry and Initialize; the renderer interface's TraitData and Logger are
/// implemented explicitly near their uses below.
/// </summary>
public abstract class GeoSpatialTraitDataEditor : TraitDataArrayItemEditor<MutableGeospatialTraitData, GeoSpatialTraitData, GeospatialValue>, IGeospatialGeometryRenderer
{
    protected readonly JsonSerializerSettings JsonSettings = JsonSerializeHelper.MetaDataSerializerSettings;
    /// <summary>
    /// Last geometry pushed to the screen geometry, used by OnGeometryChanged to skip repeated
    /// notifications for an unchanged shape.
    /// </summary>
    private IGeometry? _lastGeometrySync;
    private AsyncRelayCommand? _moveGeometryCommand;
    /// <summary>
    /// Stays null while Geometry is null, because CreateScreenGeometry returns null then, so the
    /// ScreenGeometry getter retries creation on each access until a geometry exists.
    /// </summary>
    private ScreenGeometryViewModel? _screenGeometry;
    private string? _subText;


    /// <summary>
    /// Constructor for editing existing record
    /// </summary>
    /// <param name="host"></param>
    /// <param name="traitData"></param>
    protected GeoSpatialTraitDataEditor(IRecordValueEditor host, MutableGeospatialTraitData traitData) : base(host,
        traitData)
    {
        // Both constructors resolve the geolocator from the parent's services, so record-level
        // editors and array items get the same setup.
        Geolocator = Parent.Services.Get<IGeoLocator>();
        AppSettings = Parent.AppSettings;
    }


    /// <summary>
    /// Constructor for view/edit of an array item
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="value"></param>
    protected GeoSpatialTraitDataEditor(GeoSpatialTraitDataArrayEditor parent, GeospatialValue value)
        : base(parent, value)
    {
        Geolocator = Parent.Services.Get<IGeoLocator>();
        AppSettings = Parent.AppSettings;
    }

    /// <summary>
    /// Hands the value to the subclass's Initialize, which loads its geometry.
    /// </summary>
    public void SetPreexistingValue(GeospatialValue value)
    {
        Initialize(value);
    }

    /// <summary>
    ///     The current unit system of the application
    /// </summary>
    public IAppSettings AppSettings { get; }

    public UnitSystem UnitSystem => AppSettings.UnitSystem;

    /// <summary>
    /// Each read converts the mutable trait data with ToImmutableObject rather than exposing the
    /// mutable instance.
    /// </summary>
    GeoSpatialTraitData ITraitDataRenderer<GeoSpatialTraitData>.TraitData => TraitData.ToImmutableObject();

    public string? SubText
    {
        get => _subText;
        set => SetProperty(ref _subText, value);
    }

    public IGeoLocator Geolocator { get; }

    public ScreenGeometryViewModel ScreenGeometry => _screenGeometry ?? (_screenGeometry = CreateScreenGeometry());

    public bool HasGeometry => Geometry != null;

    /// <summary>
    /// Presence of a value is judged by the geometry, not by the stored trait data.
    /// </summary>
    public override bool HasValue => HasGeometry;

    /// <summary>
    /// Joins Id and Index by string concatenation, e.g. Id "abc" with Index 2 gives "abc2".
    /// </summary>
    public string GetKey()
    {
        return TraitData.Id + Index;
    }

    /// <summary>
    /// Elevation comes from the runtime subclass: lines and polygons average the SeaLevelAltitude
    /// of their points, skipping NaN, while a point uses its position. For example, altitudes 100,
    /// NaN and 110 average to 105 m, which becomes 344.5 ft under the imperial unit system, printed
    /// to one decimal after its label.
    /// </summary>
    public string Altitude
    {
        get
        {
            string? label;
            var elevation = new UnitValue();
            switch (this)
            {
                case GeoLineTraitDataEditor line:
                    label = "avg elev: ";
                    if (line.Points?.Count(x => !double.IsNaN(x.SeaLevelAltitude)) > 0)
                    {
                        elevation = new UnitValue(line.Points.Where(p => !double.IsNaN(p.SeaLevelAltitude))
                            .Select(p => p.SeaLevelAltitude)
                            .Average(), Unit.Meter);
                    }

                    break;
                case GeoPointTraitDataEditor point:
                    label = "elev: ";
                    var pointAltitude = point.Position?.SeaLevelAltitude;
                    // A point with no usable GNSS altitude falls back to the Z coordinate of its
                    // geometry.
                    if (pointAltitude is null || double.IsNaN(pointAltitude.Value))
                        pointAltitude = point.Point?.Coordinate?.Z;
                    if (pointAltitude.HasValue && !double.IsNaN(pointAltitude.Value))
                        elevation = new UnitValue(pointAltitude, Unit.Meter);
                    break;
                case GeoPolygonTraitDataEditor polygon:
                    label = "avg elev: ";
                    if (polygon.Points?.Length > 0)
                    {
                        var elevations = polygon.Points.Where(p => !double.IsNaN(p.SeaLevelAltitude))
                            .Select(p => p.SeaLevelAltitude)
                            .ToList();
                        if (elevations.Count > 0)
                        {
                            var avg = elevations.Average();
                            elevation = new UnitValue(avg, Unit.Meter);
                        }
                    }

                    break;
                default:
                    Logger.LogError("Unsupported GeoSpatial viewmodel " + GetType().Name);
                    label = null;
                    break;
            }

            // If no branch assigned an elevation, including the unsupported-type case, the text is
            // "no elevation" rather than a label and number.
            if (elevation.Value is null) return "no elevation";
            if (UnitSystem is UnitSystem.Imperial) elevation = elevation.ConvertTo(Unit.Feet);
            return $"{label}{elevation.ToDouble():N1} {elevation.Unit.ToShortString()}";
        }
    }

    /// <summary>
    /// Built once on first access and reused afterwards.
    /// </summary>
    public AsyncRelayCommand MoveGeometryCommand =>
        _moveGeometryCommand ?? (_moveGeometryCommand = new AsyncRelayCommand(() => MoveGeometry()));

    /// <summary>
    /// Builds mutable trait data from the existing value, or a new one for the parent's trait. With
    /// no type given, it uses the data's GeospatialType. If that is also null, or the type is
    /// Point, a point editor is returned.
    /// </summary>
    public static TraitDataEditor<MutableGeospatialTraitData> Create(IRecordValueEditor parent,
        GeoSpatialTraitData? traitData, GeoSpatialValueTypes? type = null)
    {
        var viewModel = traitData is null
            ? new MutableGeospatialTraitData(parent.Trait)
            : new MutableGeospatialTraitData(traitData);

        // E.g. Create(parent, data) where the data reports Line yields a GeoLineTraitDataEditor.
        type ??= viewModel.GeospatialType;

        if (type.HasValue)
        {
            switch (type.GetValueOrDefault())
            {
                case GeoSpatialValueTypes.Point:
                    break;
                case GeoSpatialValueTypes.Line:
                    return new GeoLineTraitDataEditor(parent, viewModel);
                case GeoSpatialValueTypes.Polygon:
                    return new GeoPolygonTraitDataEditor(parent, viewModel);
                case GeoSpatialValueTypes.MultiGeometry:
                    // When the parent already holds an array editor, the stored data's own shape
                    // decides, and the recursive call passes a concrete Point, Line or Polygon, so
                    // it ends in a single-shape editor.
                    if (parent.TraitData is GeoSpatialTraitDataArrayEditor)
                    {
                        var nestedType =
                            traitData.GetGeospatialType(); // I think this represents values within the array
                        if (nestedType.HasValue)
                        {
                            switch (nestedType.GetValueOrDefault())
                            {
                                case GeoSpatialValueTypes.Point:
                                    return Create(parent, traitData, GeoSpatialValueTypes.Point);
                                case GeoSpatialValueTypes.Line:
                                    return Create(parent, traitData, GeoSpatialValueTypes.Line);
                                case GeoSpatialValueTypes.Polygon:
                                    return Create(parent, traitData, GeoSpatialValueTypes.Polygon);
                                default:
                                    throw new ArgumentOutOfRangeException(nameof(type),
                                        "Unable to determine multi geometry type");
                            }
                        }

                        parent.Logger.LogWarning(
                            "Multi-geometry contained no data, so nested type could not be determined");
                        // With no data to inspect, a multi-geometry inside an array is edited as a
                        // polygon.
                        return Create(parent, traitData, GeoSpatialValueTypes.Polygon);
                    }

                    // Otherwise a multi-geometry gets an array editor.
                    return new GeoSpatialTraitDataArrayEditor(parent, viewModel);
                case GeoSpatialValueTypes.Default:
                    // A Default type falls back to the shape of the stored data. Anything not a
                    // point, line or polygon is handled as a multi-geometry.
                    var dataType = traitData.GetGeospatialType();
                    if (dataType == GeoSpatialValueTypes.Point) break;
                    if (dataType == GeoSpatialValueTypes.Line) return new GeoLineTraitDataEditor(parent, viewModel);
                    if (dataType == GeoSpatialValueTypes.Polygon) return new GeoPolygonTraitDataEditor(parent, viewModel);
                    return Create(parent, traitData, GeoSpatialValueTypes.MultiGeometry);
                default:
                    // Any other enum value is logged and then rejected with
                    // ArgumentOutOfRangeException.
                    parent.Logger.LogError($"Unsupported Geospatial value type {type}");
                    throw new ArgumentOutOfRangeException($"Unsupported Geospatial value type {type}");
            }
        }

        // default value is a point
        return new GeoPointTraitDataEditor(parent, viewModel);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only a change named Geometry runs the screen-geometry and altitude refresh.
        if (e.PropertyName != nameof(Geometry)) return;

        OnGeometryChanged();
    }

    protected void SetLastGeometry(IGeometry? lastGeometry)
    {
        _lastGeometrySync = lastGeometry;
    }


    private void OnGeometryChanged()
    {
        // Reading ScreenGeometry here also creates it lazily, so an unchanged non-null geometry
        // returns early only once its screen geometry exists.
        if (Equals(Geometry, _lastGeometrySync) && (ScreenGeometry is not null ||
            Geometry is null)) return;

        SetLastGeometry(Geometry);

        InvalidateScreenGeometry();

        // Altitude is derived from the geometry, so its binding is refreshed after every real
        // geometry change.
        OnPropertyChanged(nameof(Altitude));
    }

    // this needs to occur during initialize, once we have a Geometry value
    protected void InvalidateScreenGeometry()
    {
        // Without a geometry there is nothing to show. When ScreenGeometry is first created here
        // it already carries the current geometry; an existing one is assigned only when its
        // geometry differs.
        if (Geometry is null) return;
        if (ScreenGeometry?.Geometry != Geometry) ScreenGeometry.Geometry = Geometry;
    }

    private ScreenGeometryViewModel? CreateScreenGeometry()
    {
        if (Geometry is null) return null;
        var vm = new ScreenGeometryViewModel(Geolocator, AppSettings, Geometry, Logger);
        ApplyFormSymbology(vm);

        // In an array, only the first item keeps its label, so repeated parts of one value are not
        // each labelled.
        if (ParentArray is not null && Index > 0)
        {
            vm.IsLabelVisible = false;
            vm.SupportsIndependentLabelGeometry = false;
        }

        if (_screenGeometry is not null) _screenGeometry.PropertyChanged -= OnScreenGeometryPropertyChanged;
        vm.PropertyChanged += OnScreenGeometryPropertyChanged;
        return vm;
    }

    /// <summary>
    /// Empty hook that subclasses override to react to screen-geometry property changes.
    /// </summary>
    protected virtual void OnScreenGeometryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }

    private async Task MoveGeometry()
    {
        Logger.LogInformation("User clicked move geometry button");
        // A new record with unsaved changes is soft-saved first, unless the record editor is
        // already in edit mode, in which case this is only logged.
        if (!ExistsInDatabase &&
            (HasChangesAfterLoad || Parent.RecordEditor.HasChangesAfterLoad)) // app record is unsaved
        {
            Logger.LogInformation("Soft saving new record to faciliate editing geometry");
            if (!Parent.RecordEditor.IsEdit) await Parent.RecordEditor.SoftSave();
            else
                Logger.LogInformation($"User is editing a Geo spatial {TraitName} field that previously didn't have data");
        }

        var rec = Parent.Record.ToImmutableObject();

        // Sends an immutable snapshot of the record to a map workspace with navigation blocked,
        // shown as a popup on desktop and as a workflow screen elsewhere.
        var screen = new WorkspaceHostMessage(rec, WorkspaceType.Map)
        {
            IsNavigationPrevented = true, Type = App.Platform is ApplicationPlatform.Desktop ? ScreenRequestType.Popup : ScreenRequestType.Workflow
        };

        await screen.Show();

        // The edit can only start when showing the screen produced a host view model; otherwise
        // the user sees an error toast.
        if (screen.ViewModel is not null)
        {
            ActivateEditMode(screen.ViewModel);

            App.TrackEvent("MoveGeometry-Form");
        }
        else
        {
            _ = await ToastNotification.ShowError(StringResources.GeoSpatial_FailedToMoveGeometry);
            Logger.LogError("Failed to fetch viewmodel for geometry edit");
        }
    }


    /// <summary>
    /// Expects the host's current workspace to be a map workspace; the cast throws if it is not. It
    /// hides toolbar, search and add options and the origin geometry, so only the feature being
    /// edited stays on the map.
    /// </summary>
    private void ActivateEditMode(WorkspaceHostViewModel viewModel)
    {
        Logger.LogDebug("Activating edit mode to move " + TraitName);
        var workspace = (WorkspaceMapViewModel)viewModel.CurrentWorkspace!;

        var map = workspace.Map!;

        var activeFeature = new MapFeatureViewModel(viewModel.Origin!.RecordType, map, viewModel.Origin.Record)
        {
            CanManualEdit = true,
            GeometryBeingEdited = TraitData.ToImmutableObject()
        };

        viewModel.ShowDefaultToolbarOptions = false;
        workspace.ShowSearchOptions = false;
        map.ActiveMapFeature = activeFeature;
        viewModel.MapViewModel.ShowAddButton = false;

        if (viewModel.MapViewModel.Map?.OriginGeometry != null)
        {
            viewModel.MapViewModel.Map.RemoveGeometry(viewModel.MapViewModel.Map.OriginGeometry);
            foreach (var geo in viewModel.MapViewModel.Map.OriginGeometry)
                geo.IsVisible = false;
        }

        // Once the active feature is cleared, the handler detaches itself and closes the host
        // message, so it runs once per editing session.
        async void OnMapPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!e.PropertyName.Equals(nameof(map.ActiveMapFeature))) return;

            if (map.ActiveMapFeature == null)
            {
                map.PropertyChanged -= OnMapPropertyChanged;
                if (viewModel.Message is not null) await viewModel.Message.Hide();
            }
        }

        map.PropertyChanged += OnMapPropertyChanged;

        activeFeature.CaptureCompleting += async (a, args) =>
        {
            // A cancelled capture leaves Geometry and the trait data untouched.
            if (args.Aborted)
            {
                Logger.LogInformation("Gometry move was cancelled");
                return;
            }

            // Handled is set before any await, so the capture is marked as handled by this editor.
            args.Handled = true;

            var geo = activeFeature.GetCapturedGeometry();
            Logger.LogInformation("Completing move geometry edit");
            // The captured shape goes into Geometry and is committed to the trait data; it is
            // written to the record only when the trait data reports changes, and that task is
            // awaited before the screen closes.
            Geometry = geo;

            CommitToTraitData();

            if (TraitData.GetHasChanges())
            {
                args.AddHandlingTask(async () =>
                {
                    await CommitTraitDataToRecord(TraitData);
                });
                await args.HandlingTask;
            }

            await viewModel.Message!.Hide();
        };

        // start the first capture
        activeFeature.StartMapping().SafeFireAndForget(Logger);

        // Centres on the single captured point if there is one, else on the editor's own geometry
        // when it is a Point2D.
        if (activeFeature.CapturedPoints?.Count == 1)
        {
            map.CenterPoint = activeFeature.CapturedPoints[0];
        }
        else if (Geometry is Point2D point) map.CenterPoint = point;
    }

    protected void ApplyFormSymbology(ScreenGeometryViewModel vm)
    {
        // A style on the record takes precedence; otherwise color and icon come from the record
        // type.
        if (Parent.Record.Style is StyleMetaData style)
        {
            vm.Color = style.Color;
            vm.Icon = (AppIcon)style.Icon;
        }
        else if (Parent.Record?.RecordType != null)
        {
            vm.Color = Parent.Record.RecordType.Color;
            vm.Icon = Parent.Record.RecordType.GetIcon();
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            // Removes the handler added by SubscribeToGeoLocatorUpdates.
            if (Geolocator != null) Geolocator.PositionChanged -= OnGeoLocationChanged;
        }
    }

    protected override async Task OnLoadAsync()
    {
        // Subscription happens at load rather than at construction, so geolocation does not start
        // as soon as an editor is created.
        InvalidateGeolocator(); // this was on create, but if created from map view it will cause geolocation to start much, much earlier
        await base.OnLoadAsync();
    }

    private void InvalidateGeolocator()
    {
        // Array items never subscribe. Only an editor whose parent is a RecordValueEditor inside
        // an EditRecordViewModel does.
        if (ParentArray is not null) return; // supporting array rendering at this level can get confusing

        if (Geolocator != null && Parent is RecordValueEditor
            {
                RecordEditor: EditRecordViewModel
            })
            // we need to be persistent for this traittype
            SubscribeToGeoLocatorUpdates();
    }

    public void SubscribeToGeoLocatorUpdates()
    {
        // Removing before adding means repeated calls from this method leave a single
        // subscription.
        Geolocator.PositionChanged -= OnGeoLocationChanged;
        Geolocator.PositionChanged += OnGeoLocationChanged;
    }

    protected virtual void OnGeoLocationChanged(object? sender, GnssPositionReceivedEventArgs e)
    {
        // Each position update invalidates the screen geometry; nothing happens while no geometry
        // exists.
        ScreenGeometry?.Invalidate();
    }

    public override object? GetRawValue()
    {
        // Null when the trait data has no value.
        return TraitData.Value?.GeoJson;
    }

    public override bool IsNullOrEmpty(GeospatialValue? value)
    {
        // A value counts as empty exactly when its GeoJson is null.
        return value?.GeoJson is null;
    }

    /// <summary>
    /// Factory method to handle opening multipoint or multiline editors for editing
    /// </summary>
    public static GeoSpatialTraitDataEditor CreateArrayValue(GeoSpatialTraitDataArrayEditor parentArray,
        GeospatialValue value)
    {
        // Default and Point give a point editor. A null type, MultiGeometry or any other value
        // throws, so array items cannot themselves be arrays.
        var type = value.GetGeospatialType();
        if (type.HasValue)
        {
            switch (type.GetValueOrDefault())
            {
                case GeoSpatialValueTypes.Default:
                case GeoSpatialValueTypes.Point:
                    return new GeoPointTraitDataEditor(parentArray, value);
                case GeoSpatialValueTypes.Line:
                    return new GeoLineTraitDataEditor(parentArray, value);
                case GeoSpatialValueTypes.Polygon:
                    return new GeoPolygonTraitDataEditor(parentArray, value);
            }
        }

        throw new ArgumentOutOfRangeException();
    }

    ILogger ITraitDataRenderer.Logger => Logger;

    protected abstract void Initialize(GeospatialValue value);

    #region Geometry

    /// <summary>
    /// Subclasses map their points, line or polygon to this; a Geometry change notification drives
    /// OnGeometryChanged.
    /// </summary>
    public abstract IGeometry? Geometry { get; set; }

    #endregion
}
