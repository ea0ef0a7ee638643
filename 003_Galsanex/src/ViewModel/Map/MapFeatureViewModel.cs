/*
 * Captures or edits the geometry of one record on a map. Points live in a DynamicData SourceList,
 * which is projected into vertex view models; each list change is mirrored onto the map and then
 * redraws the vertex labels, the solid active geometry, the dashed pending geometry, the help text
 * and the button visibility, and schedules a throttled backup to a device setting. StartMapping
 * works out the geometry type, loads any existing geometry and builds the capture buttons. After
 * that, GNSS position events and map property changes keep the drawings current. Cancel or
 * Complete notify CaptureCompleting subscribers, clear the map's active feature and dispose, which
 * removes every drawing and unhooks every subscription.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Kernel;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Gis.Units;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// View model for displaying and managing geospatial data on a map.
/// </summary>
public partial class MapFeatureViewModel : ViewModelBase
{
    /// <summary>
    /// Time since the last backup write. The stopwatch is not running until InvalidateAutoSave
    /// first saves, so IsRunning also tells Dispose whether a backup may exist that needs deleting.
    /// </summary>
    private readonly Stopwatch _lastAutoSave;
    /// <summary>
    /// Backing field for CanAddNewData; its setter attaches or detaches the record-type preview
    /// handler.
    /// </summary>
    private bool _canAddNewData;
    /// <summary>
    /// Created on first access to CancelCommand and reused after that.
    /// </summary>
    private AsyncRelayCommand? _cancelCommand;
    /// <summary>
    /// Backing field for CanManualEdit; a change to it is pushed to Map.CanCaptureManual.
    /// </summary>
    private bool _canManualEdit;

    /// <summary>
    /// Creates the feature that captures the geometry of a record of the given type on the map.
    /// With an existing record, that record's geometry is loaded for editing when mapping starts.
    /// </summary>
    public MapFeatureViewModel(RecordType recordType, IEditableMapViewModel map, Record? existingRecord = null)
        : base(map.Logger)
    {
        RecordType = recordType;
        Map = map;
        // A null record is stored despite the non-nullable declaration. Elsewhere,
        // RecordBeingEdited != null is the test that separates editing an existing record from
        // creating a new one.
        RecordBeingEdited = existingRecord!;
        // Created stopped. Restart in InvalidateAutoSave is the only thing that starts it.
        _lastAutoSave = new Stopwatch();
        // Owns every subscription and disposable made here; Dispose releases it last.
        _compositeDisposable = new CompositeDisposable();

        // Positions are checked the same way as for quick capture: the accuracy threshold from
        // the settings and the project's geoid requirement.
        var positionFilter = new CompositeGnssPositionFilter(
            new ErrorThresholdPositionFilter(map.Settings),
            new GeoidNotAppliedPositionFilter(map.App.Ioc.Get<IProjectManager>()));
        // Registered for disposal with the view model. The same filter instance is handed to every
        // capture button that takes positions.
        _compositeDisposable.Add(positionFilter);
        _positionFilter = positionFilter;

        // The single list of captured points. Both pipelines below, and every Add/Remove/Insert
        // wrapper in the subclass region, go through it.
        CapturedPointsSource = new SourceList<Point2D>();
        _compositeDisposable.Add(CapturedPointsSource);
        // First pipeline: exposes the raw points, read-only, as CapturedPoints.
        _compositeDisposable.Add(CapturedPointsSource.Connect()
            .Bind(out _capturedPoints)
            .Subscribe());
        // Second pipeline: wraps each point in a vertex view model through CreateVertexGeometry
        // and binds the result to CapturedPointGeometries. Each change in a change set is replayed
        // so the map drawings stay in step with the list.
        _compositeDisposable.Add(CapturedPointsSource.Connect()
            .Transform(TransformToVertexScreenGeometry)
            .Bind(out _capturedPointGeometries)
            .Subscribe(changes =>
            {
                foreach (var change in changes)
                {
                    OnCapturedGeometriesChanged(change);
                }
            }));
        // Every GNSS position event reruns InvalidateCurrentPosition. Because the subscription
        // sits in the composite, disposal stops position-driven redraws.
        _compositeDisposable.Add(Observable.FromEventPattern<GnssPositionReceivedEventArgs>(
                h => GeoLocator.PositionChanged += h,
                h => GeoLocator.PositionChanged -= h)
            .SubscribeAsync(_ => InvalidateCurrentPosition()));

        // Unhooked in Dispose. Until then, changes to manual capture, centre point or mouse edit
        // trigger redraws.
        Map.PropertyChanged += OnMapPropertyChanged;
    }

    /// <summary>
    /// Applies one list change to the map. Add, Replace and single removals also manage which
    /// vertex is selected. All changes, including Moved and Refresh, then fall through to the same
    /// chain of recalculations.
    /// </summary>
    private void OnCapturedGeometriesChanged(Change<ActiveEditableVertexViewModel> obj)
    {
        switch (obj.Reason)
        {
            case ListChangeReason.Remove:
                // Read before removal, because the removed vertex's selection decides whether a
                // neighbour must take over the selection.
                var wasSelected = obj.Item.Current.IsSelected;
                Map.RemoveGeometry(obj.Item.Current);
                if (wasSelected && CapturedPointGeometries.Count > 0)
                {
                    // Selects the vertex before the removed one, clamped at zero. Removing the
                    // selected vertex at index 3 of 5 selects index 2; removing index 0 selects
                    // the new index 0.
                    CapturedPointGeometries[Math.Max(0, obj.Item.CurrentIndex - 1)].IsSelected = true;
                }

                break;
            case ListChangeReason.RemoveRange:
                // Range removals drop their drawings without moving the selection.
                Map.RemoveGeometry(obj.Range);
                break;
            case ListChangeReason.Add:
                Map.AddGeometry(obj.Item.Current);
                // Each single add becomes the selected vertex. Range adds, such as loading
                // existing geometry through ResetCapturedPoints, select nothing.
                obj.Item.Current.IsSelected = true;
                break;
            case ListChangeReason.AddRange:
                Map.AddGeometry(obj.Range);
                break;
            case ListChangeReason.Replace:
                // The selection state is taken from the old vertex so that the replacement
                // inherits it.
                var replaceWasSelected = obj.Item.Previous.Value.IsSelected;
                Map.ReplaceGeometry(obj.Item.Previous.Value, obj.Item.Current);
                if (replaceWasSelected)
                {
                    obj.Item.Current.IsSelected = true;
                }

                break;
            case ListChangeReason.Moved:
            // Order changes and refreshes need no drawing change, but the recalculations below
            // still run.
            case ListChangeReason.Refresh:
                break;
            case ListChangeReason.Clear:
                // A clear of an already empty list has no drawings to remove.
                if (obj.Range.Count > 0)
                {
                    Map.RemoveGeometry(obj.Range);
                }

                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Order matters. The Line and Polygon help texts read ActiveGeometry and PendingGeometry,
        // so both are rebuilt before InvalidateHelpText runs.
        InvalidateVertexLabels();
        InvalidateActiveGeometry();
        InvalidateHelpText();
        InvalidatePendingGeometry();
        InvalidateButtonVisibility();

        try
        {
            // The backup runs on the thread pool and is not awaited. Exceptions inside
            // InvalidateAutoSave are handled by SafeFireAndForget; the catch below only sees
            // synchronous failures in scheduling or logging.
            Task.Run(InvalidateAutoSave).SafeFireAndForget();

            // Logged once, when the first point of a capture exists.
            if (CapturedPointsSource.Count == 1)
            {
                Logger.LogInformation("Current {FormName} ({Type}) start location: {FirstOrDefault}", FormName,
                    Type, CapturedPointsSource.Items.FirstOrDefault());
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to auto save geometry");
        }
    }

    /// <summary>
    /// Relabels every vertex after a list change, overwriting the coordinate labels set in
    /// CreateVertexGeometry. When the edited trait is a point, each vertex shows the record name.
    /// Otherwise vertices are numbered from 1 (Index 0 shows "1"), and the numbers are hidden when
    /// Type is Point.
    /// </summary>
    private void InvalidateVertexLabels()
    {
        foreach (var capturedPointGeometry in CapturedPointGeometries)
        {
            // The trait's ValueType is cast to the geospatial enum so it can be compared with
            // Point.
            if (GeometryBeingEdited != null && (GeoSpatialValueTypes?)GeometryBeingEdited.Trait.ValueType == GeoSpatialValueTypes.Point)
            {
                capturedPointGeometry.Label = RecordBeingEdited!.Name;
                capturedPointGeometry.IsLabelVisible = true;
                continue;
            }

            capturedPointGeometry.Label = (capturedPointGeometry.Index + 1).ToString();
            capturedPointGeometry.IsLabelVisible = Type != GeoSpatialValueTypes.Point;
        }
    }

    /// <summary>
    /// Adapter with the signature DynamicData's Transform expects.
    /// </summary>
    private ActiveEditableVertexViewModel TransformToVertexScreenGeometry(Point2D arg)
    {
        return CreateVertexGeometry(arg);
    }

    /// <summary>
    /// Data source for vertices captured on map form initialize or via user tap.
    /// </summary>
    protected internal SourceList<Point2D> CapturedPointsSource { get; }

    /// <summary>
    /// Gets the last point captured by the user.
    /// </summary>
    public Point2D? LastCapturedPoint => CapturedPointsSource.Items.LastOrDefault();

    /// <summary>
    /// Disposed at the end of Dispose. It also disposes the position filter and the source list.
    /// </summary>
    private readonly CompositeDisposable _compositeDisposable;
    /// <summary>
    /// Assigned through Bind(out …) in the constructor; changes only as the source list changes.
    /// </summary>
    private readonly ReadOnlyObservableCollection<ActiveEditableVertexViewModel> _capturedPointGeometries;

    /// <summary>
    /// Gets list of vertexes captured excluding the point where where the user is capturing.
    /// </summary>
    public ReadOnlyObservableCollection<ActiveEditableVertexViewModel> CapturedPointGeometries
    {
        // Holds one vertex view model per captured point, in the same order as
        // CapturedPointsSource.
        get { return _capturedPointGeometries; }
    }

    /// <summary>
    /// Gets the record type of the object being edited.
    /// </summary>
    public RecordType RecordType { get; }

    /// <inheritdoc cref="IMapViewModel"/>
    public IEditableMapViewModel Map { get; }

    /// <inheritdoc cref="IMapViewModel.Storage"/>
    public IDataStorage? Storage => Map.Storage;

    /// <inheritdoc cref="IMapViewModel.GeoLocator"/>
    public IGeoLocator GeoLocator => Map.GeoLocator;

    /// <summary>
    /// Gets the view model wrapping the geometry between vertexes from captured points.
    /// </summary>
    public ScreenGeometryViewModel? ActiveGeometry { get; private set; }

    /// <summary>
    /// Gets the view model wrapping the geometry for captured points including the point where the user
    /// is capturing.
    /// </summary>
    public ScreenGeometryViewModel? PendingGeometry { get; private set; }

    /// <summary>
    /// Gets whether the geometry is a point, line or polygon. When <see langword="null"/> this is a multi-geometry.
    /// </summary>
    public GeoSpatialValueTypes? Type
    {
        // Null stands for multi-geometry (see the summary). SetupMappingButtons may later narrow
        // MultiGeometry to Point or Polygon.
        get { return _type; }
        protected set { SetProperty(ref _type, value); }
    }

    /// <summary>
    /// Gets the options for capturing the geometry of the record.
    /// </summary>
    public IList<MapFeatureButton>? MappingButtons
    {
        // Replaced as a whole by the Setup…CaptureButtons methods. Many methods return early or
        // skip work while it is null or empty.
        get { return _mappingButtons; }
        set { SetProperty(ref _mappingButtons, value); }
    }

    /// <summary>
    /// Gets a read only collection of points captured by the user up to the point where the device
    /// has located the user.
    /// </summary>
    public ReadOnlyObservableCollection<Point2D> CapturedPoints => _capturedPoints;

    /// <summary>
    /// Gets the icon which best fits this map feature.
    /// </summary>
    public AppIcon Icon =>
        RecordBeingEdited != null ? RecordBeingEdited.GetIcon() : RecordType.GetIcon();

    /// <summary>
    /// Gets the name of the form type where this map feature was launched including case and spaces.
    /// </summary>
    public string FormName => RecordType.Name;

    /// <summary>
    /// Gets the color of the record
    /// </summary>
    public string? Color => RecordBeingEdited?.Color ?? RecordType.Color;

    /// <summary>
    /// Gets the command to cancel mapping.
    /// </summary>
    public AsyncRelayCommand CancelCommand
    {
        // The command runs Cancel, which may prompt before completing.
        get { return _cancelCommand ?? (_cancelCommand = new AsyncRelayCommand(Cancel)); }
    }

    /// <summary>
    /// Backing field for HelpText; only InvalidateHelpText computes its value.
    /// </summary>
    private string? _helpText;
    private IList<MapFeatureButton>? _mappingButtons;
    /// <summary>
    /// Backing field for SelectedVertex; its index sets where the current position is inserted in
    /// the pending geometry.
    /// </summary>
    private ActiveEditableVertexViewModel? _selectedVertex;
    private GeoSpatialValueTypes? _type;
    private readonly ReadOnlyObservableCollection<Point2D> _capturedPoints;
    /// <summary>
    /// Backing field for Loading, which is true while StartMapping runs.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The filter built in the constructor, shared by the capture buttons.
    /// </summary>
    private readonly IGnssPositionFilter _positionFilter;

    /// <summary>
    /// Gets the help text to display.
    /// </summary>
    public string? HelpText
    {
        get { return _helpText; }
        set { SetProperty(ref _helpText, value); }
    }

    /// <summary>
    /// Gets or sets whether manual editing is available in the current configuration.
    /// </summary>
    public bool CanManualEdit
    {
        get { return _canManualEdit; }
        set
        {
            // The map is updated only when the value actually changes, so setting the same value
            // repeatedly does nothing.
            if (SetProperty(ref _canManualEdit, value))
            {
                Map.CanCaptureManual = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the user will be able to add new data while editing this geometry.
    /// </summary>
    public bool CanAddNewData
    {
        get { return _canAddNewData; }
        set
        {
            if (SetProperty(ref _canAddNewData, value))
            {
                // SetProperty succeeds only on a real change, so the handler is attached once per
                // false-to-true transition and never twice. Dispose also detaches it
                // unconditionally.
                if (value && Map.ContextualRecordTypes != null)
                {
                    Map.ContextualRecordTypes.PreviewRecordTypeSelection += OnPreviewAddRecord;
                }
                else if (Map.ContextualRecordTypes != null)
                {
                    Map.ContextualRecordTypes.PreviewRecordTypeSelection -= OnPreviewAddRecord;
                }
            }
        }
    }

    /// <summary>
    /// Gets or sets the record being edited if any.
    /// </summary>
    public Record RecordBeingEdited { get; set; } = null!;

    /// <summary>
    /// Gets the geometry being edited.
    /// </summary>
    public GeoSpatialTraitData? GeometryBeingEdited { get; protected internal set; }

    /// <summary>
    /// Gets the currently selected vertex on the map.
    /// </summary>
    public ActiveEditableVertexViewModel? SelectedVertex
    {
        get { return _selectedVertex; }
        internal set
        {
            // The pending geometry depends on the selected vertex's index, so a new selection
            // redraws it.
            if (SetProperty(ref _selectedVertex, value))
            {
                InvalidatePendingGeometry();
            }
        }
    }

    /// <summary>
    /// Each of the three map properties changes what GetCurrentPosition returns: mouse edit gives
    /// none, manual capture gives the centre point. IsManualCapture also shows or hides the
    /// averaging button, so button visibility is refreshed too.
    /// </summary>
    private void OnMapPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.Equals(nameof(IMapViewModel.IsManualCapture)))
        {
            InvalidateButtonVisibility();
            InvalidatePendingGeometry();
            InvalidateHelpText();
        }

        if (e.PropertyName.Equals(nameof(IMapViewModel.CenterPoint)))
        {
            InvalidatePendingGeometry();
            InvalidateHelpText();
        }

        if (e.PropertyName.Equals(nameof(IEditableMapViewModel.IsMouseEdit)))
        {
            InvalidatePendingGeometry();
            InvalidateHelpText();
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // The base class is disposed first; after that, this feature removes its own drawings and
        // handlers from the map.
        base.Dispose(disposing);
        if (disposing)
        {
            Logger.LogDebug("Cleaning up active map feature {FormName}", FormName);
            if (ActiveGeometry != null)
            {
                // ActiveGeometry is only removed from the map here; the property keeps its value.
                Map.RemoveGeometry(ActiveGeometry);
            }

            if (PendingGeometry != null)
            {
                Map.RemoveGeometry(PendingGeometry);
                PendingGeometry = null;
            }

            if (CapturedPointGeometries == null)
            {
                return;
            }

            // Removes every vertex drawing at once; the source list itself is disposed later with
            // the composite.
            Map.RemoveGeometry(CapturedPointGeometries);

            if (MappingButtons != null)
            {
                // Each button is disposed along with the feature.
                foreach (var button in MappingButtons)
                {
                    button.Dispose();
                }
            }

            if (Map.ContextualRecordTypes != null)
            {
                // Detached whatever CanAddNewData was, because a missing handler is simply ignored
                // on removal.
                Map.ContextualRecordTypes.PreviewRecordTypeSelection -= OnPreviewAddRecord;
            }

            Map.PropertyChanged -= OnMapPropertyChanged;

            // Deletion is attempted only if a backup was ever written (the stopwatch is running)
            // and a storage exists. A closed storage is only logged.
            if (_lastAutoSave.IsRunning && Storage != null)
            {
                Logger.LogInformation("Cleaning up geometry backup after {Elapsed} ms",
                    _lastAutoSave.ElapsedMilliseconds);
                if (Storage.IsInitialized)
                {
                    // Deletion runs in the background; disposal does not wait for it.
                    Task.Run(() => DiscardTempGeometry(Storage)).SafeFireAndForget();
                }
                else
                {
                    Logger.LogWarning("Storage is already closed so temp geometry cannot be discarded");
                }
            }

            // Disposed last. This ends the geolocator subscription, both list pipelines and the
            // position filter.
            _compositeDisposable.Dispose();
        }
    }

    /// <summary>
    /// Deletes the setting containing geometry backup.
    /// </summary>
    /// <param name="storage">A data storage to remove the setting value from.</param>
    public static async Task DiscardTempGeometry(IDataStorage storage)
    {
        // Removes the device setting "geo_tmp" that InvalidateAutoSave writes.
        await storage.DeleteSetting("geo_tmp", null, SettingType.Device);
    }

    /// <summary>
    /// Updates the geometry and help text for the current position.
    /// </summary>
    private async Task InvalidateCurrentPosition()
    {
        // Redraws only while points exist. In mouse edit or manual capture, GNSS positions are not
        // used as the current position, so nothing is redrawn. The updates run through the app's
        // InvokeOnUIAsync, and any exception is logged rather than passed on.
        try
        {
            if (CapturedPointsSource?.Count > 0)
            {
                if (!ReferenceEquals(Map.ActiveMapFeature, this))
                {
                    // This only logs; the Invalidate methods called below return early on their
                    // own when this feature is no longer active.
                    Logger.LogWarning(
                        "{Type} feature no longer active. Unsubscribing from geolocator",
                        Type);
                }

                if (!Map.IsMouseEdit && !Map.IsManualCapture)
                {
                    await Map.App!.InvokeOnUIAsync(() =>
                    {
                        InvalidateActiveGeometry();
                        InvalidatePendingGeometry();
                        InvalidateHelpText();
                    }).ConfigureAwait(false);
                }
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
        }
    }

    /// <summary>
    /// Creates a backup of the capture geometry on it's own thread.
    /// </summary>
    private async Task InvalidateAutoSave()
    {
        // Throttle: skips the backup if the last save was within 1000 ms. After a save at t=0, a
        // change at t=500 does nothing, while a change at t=1200 waits until t=1500, passes the
        // recheck and saves.
        if (_lastAutoSave.IsRunning && _lastAutoSave.ElapsedMilliseconds <= 1000)
        {
            return;
        }

        // The delay gives another concurrent call a chance to save first; the recheck below then
        // stops a second write.
        await Task.Delay(300).ConfigureAwait(false);

        if (_lastAutoSave.IsRunning && _lastAutoSave.ElapsedMilliseconds <= 1000)
        {
            Logger.LogDebug("Auto-saved {Elapsed} ms ago", _lastAutoSave.ElapsedMilliseconds);
            return;
        }

        // Empty or single-point captures are not backed up.
        if (CapturedPointsSource.Count < 2)
        {
            return;
        }

        // save away the geometry
        var capturedPoints = CapturedPointsSource.Items
            .Select(c => new GnssPosition(c.Y, c.X, 0))
            .ToList();
        Logger.LogDebug("Auto-saving {Type} geometry", Type!);
        // Restarted before the write, so the 1000 ms window starts even if the save below fails.
        _lastAutoSave.Restart();
        // Along with the points, the backup stores the record type, record, trait data and
        // geometry type, which identify what it belongs to. RecordId and TraitDataId are null for
        // a new record.
        GeometryBackupData? geometry = new()
        {
            CapturedPoints = capturedPoints,
            RecordTypeId = RecordType.Id,
            RecordId = RecordBeingEdited?.Id,
            TraitDataId = GeometryBeingEdited?.Id,
            Type = Type
        };
        try
        {
            // A failed save is only logged as a warning; the capture continues.
            await Storage!.SaveSettingAsync("geo_tmp", null, geometry,
                SettingType.Device).ConfigureAwait(false);
            Logger.LogDebug("Finished saving geometry temp file with {Count} points",
                geometry.CapturedPoints!.Count);
        }
        catch (Exception e)
        {
            Logger.LogWarning(e, "An error occurred while saving temporary geometry");
        }
    }

    /// <summary>
    /// Updates the active geometry.
    /// </summary>
    private void InvalidateActiveGeometry()
    {
        // Rebuilds the solid geometry from the captured points only. The current position returned
        // alongside them is ignored here. A Line or Polygon needs at least two points; any other
        // case leaves geometry null, which removes an existing drawing.
        var screenGeometry = Map.ScreenGeometry;
        if (screenGeometry == null)
        {
            // this might be invoked very late when the screen is disposed
            return;
        }

        // A feature that is no longer the map's active one leaves the map untouched.
        if (!ReferenceEquals(Map.ActiveMapFeature, this))
        {
            Logger.LogWarning("{Type} map feature is no longer active", Type);
            return;
        }

        var (capturedPoints, _) = GetCapturedPointsWithCurrentLocation();

        IGeometry? geometry = null;
        if (capturedPoints is { Count: > 1 })
        {
            switch (Type)
            {
                case GeoSpatialValueTypes.Line:
                    geometry = new Line2D(capturedPoints);
                    break;
                case GeoSpatialValueTypes.Polygon:
                    // a polygon should always start and end in the same position so that's
                    // what we wrap it up with here
                    if (capturedPoints.First() != capturedPoints.Last())
                    {
                        // Closes the ring for display only; the source list is not changed. Points
                        // A, B, C become A, B, C, A, while A, B, A stays as it is.
                        capturedPoints =
                            capturedPoints.Append(capturedPoints.First()).ToList();
                    }

                    geometry = new Polygon2D(capturedPoints);
                    break;
            }
        }

        if (geometry != null)
        {
            // Created and added to the map once. Later calls replace only its Geometry, and it is
            // removed once fewer than two points remain.
            if (ActiveGeometry == null)
            {
                ActiveGeometry = new ScreenGeometryViewModel(GeoLocator, Map.Settings,
                    geometry, Logger)
                {
                    Color = Color,
                    Label = null,
                    IsLabelVisible = false
                };

                Map.AddGeometry(ActiveGeometry);
            }
            else
            {
                ActiveGeometry.Geometry = geometry;
            }
        }
        else
        {
            if (ActiveGeometry != null)
            {
                Map.RemoveGeometry(ActiveGeometry);
                ActiveGeometry = null;
            }
        }
    }

    /// <summary>
    /// Updates the pending geometry.
    /// </summary>
    private void InvalidatePendingGeometry()
    {
        // Rebuilds the dashed preview that shows where the current position would be inserted.
        // Only Line and Polygon draw it; for other types the switch does nothing.
        var screenGeometry = Map.ScreenGeometry;
        if (screenGeometry == null)
        {
            // this might be invoked very late when the screen is disposed
            return;
        }

        if (!ReferenceEquals(Map.ActiveMapFeature, this))
        {
            Logger.LogDebug("{Type} map feature is no longer active", Type);
            return;
        }

        var (capturedPoints, currentPosition) = GetCapturedPointsWithCurrentLocation();
        // May be null when there is no current position, no points, or a single point equal to the
        // position; the drawing is then removed.
        var geometry = GetPendingEditGeometry(capturedPoints, currentPosition);

        switch (Type)
        {
            case GeoSpatialValueTypes.Line:
            case GeoSpatialValueTypes.Polygon:
                if (geometry != null)
                {
                    if (PendingGeometry == null)
                    {
                        // The colour keeps the last six characters of Color behind a "#C8" prefix:
                        // "#FF3366CC" and "#3366CC" both become "#C83366CC". An empty colour gives
                        // null.
                        PendingGeometry = new ScreenGeometryViewModel(GeoLocator, Map.Settings,
                            geometry, Logger)
                        {
                            Color = !string.IsNullOrEmpty(Color) ? $"#C8{Color.Substring(Color.Length - 6, 6)}" : null,
                            Label = null,
                            IsLabelVisible = false,
                            LineStyle = StrokeStyle.Dash
                        };

                        Map.AddGeometry(PendingGeometry);
                    }
                    else
                    {
                        PendingGeometry.Geometry = geometry;
                    }
                }
                else
                {
                    if (PendingGeometry != null)
                    {
                        Map.RemoveGeometry(PendingGeometry);
                        PendingGeometry = null;
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Inserts the current position after the edited vertex, which is the selected vertex or else
    /// the last one, clamped to 0..lastIndex. For a line A, B, C with B selected and position P,
    /// the result is A, B, P, C; with nothing selected it is A, B, C, P. Types other than Line and
    /// Polygon return null.
    /// </summary>
    private IGeometry? GetPendingEditGeometry(IList<Point2D>? capturedPoints, Point2D? currentPosition)
    {
        if (capturedPoints == null
            || capturedPoints.Count < 1
            || currentPosition == null
            || (capturedPoints.Count == 1 && currentPosition == capturedPoints[0]))
        {
            return null;
        }

        var lastIndex = capturedPoints.Count - 1;
        var editIndex = SelectedVertex?.Index ?? lastIndex;
        editIndex = Math.Max(0, Math.Min(editIndex, lastIndex));

        switch (Type)
        {
            case GeoSpatialValueTypes.Line:
                if (editIndex == lastIndex)
                {
                    return new Line2D(capturedPoints.Append(currentPosition));
                }

                var pendingCapturedPoints = capturedPoints.ToList();
                pendingCapturedPoints.Insert(editIndex + 1, currentPosition);
                return new Line2D(pendingCapturedPoints);
            case GeoSpatialValueTypes.Polygon:
                // For a polygon A, B, C with C selected, vertexPosition is 3, which is past
                // lastIndex 2, so P is appended to give A, B, C, P. With A selected, the result is
                // A, P, B, C.
                var vertexPosition = editIndex + 1;
                var pendingPoints = capturedPoints.ToList();
                if (vertexPosition <= lastIndex)
                {
                    pendingPoints.Insert(vertexPosition, currentPosition);
                }
                else
                {
                    pendingPoints.Add(currentPosition);
                }

                return new Polygon2D(pendingPoints);
        }

        return null;
    }

    /// <summary>
    /// Returns a snapshot of the points and the current position. The position is withheld while a
    /// StartStopCaptureButton exists and is not selected. Point buttons have no such button, so
    /// their position passes whenever one exists.
    /// </summary>
    private (IList<Point2D>?, Point2D?) GetCapturedPointsWithCurrentLocation()
    {
        var capturedPoints = GetCapturedPoints();
        var currentPosition = GetCurrentPosition();
        var shouldShow = currentPosition != null;
        if (MappingButtons is { Count: > 0 })
        {
            // if capturing has been stopped, don't update geometry
            var startStop = MappingButtons.OfType<StartStopCaptureButton>().FirstOrDefault();
            if (startStop != null && !startStop.IsSelected)
            {
                shouldShow = false;
            }
        }
        else
        {
            Logger.LogDebug(
                "Mapping buttons did not exist when captured geometry was being updated");
        }

        return (capturedPoints, shouldShow ? currentPosition : null);
    }

    /// <summary>
    /// Priority order: mouse edit gives no position, manual capture gives the map centre, and a
    /// listening geolocator gives its last received position.
    /// </summary>
    private Point2D? GetCurrentPosition()
    {
        if (Map.IsMouseEdit)
        {
            return null;
        }

        if (Map.IsManualCapture)
        {
            return Map.CenterPoint;
        }

        if (GeoLocator.IsListening)
        {
            return GeoLocator.LastReceivedPosition;
        }

        return null;
    }

    /// <summary>
    /// Copies the points so callers work on a stable list. If copying the source fails, the bound
    /// CapturedPoints collection is used instead.
    /// </summary>
    private List<Point2D>? GetCapturedPoints()
    {
        try
        {
            return CapturedPointsSource.Items.ToList();
        }
        catch (Exception e)
        {
            Logger.LogWarning(e, e.Message);
            return CapturedPoints.ToList();
        }
    }

    private ActiveEditableVertexViewModel CreateVertexGeometry(Point2D point)
    {
        // The coordinate label is formatted to one decimal, for example Y 51.4821 and X -0.0059
        // give "51.5, -0.0". InvalidateVertexLabels replaces it once the change has been handled.
        var toAdd = new ActiveEditableVertexViewModel(this, point)
        {
            Color = Color,
            Icon = AppIcon.Default,
            IsLabelVisible = Type != GeoSpatialValueTypes.Point,
            Label = $"{point.Y:N1}, {point.X:N1}",
        };
        // When the vertex is removed from the map, the matching point is taken out of the source
        // list. That change then flows back through OnCapturedGeometriesChanged.
        toAdd.AddRemoveAction(OnScreenGeometryRemoved);
        return toAdd;
    }

    private void OnScreenGeometryRemoved(ScreenGeometryViewModel obj)
    {
        Logger.LogInformation("Removing a captured point");
        // The vertex's geometry is used as the point; Remove returns false when no equal point is
        // in the list, and that case is only logged.
        var point = (Point2D)obj.Geometry!;
        if (!CapturedPointsSource.Remove(point))
        {
            Logger.LogWarning("Failed to remove {Label} {point} from list of {Count} captured points",
                obj.Label, point, CapturedPointsSource.Count);
        }
    }

    /// <summary>
    /// Updates the help text with values from the current captured points list.
    /// </summary>
    public void InvalidateHelpText()
    {
        // Builds the help text from the point count, the edit mode and the distance from the last
        // point to the current location. The "new" message is replaced by an empty string when a
        // record is being edited, and by the adjust message once two or more points exist.
        var createNew = string.Format(StringResources.MapFeature_NewFormat, FormName);
        if (RecordBeingEdited != null)
        {
            createNew = string.Empty;
        }

        if (CapturedPointsSource?.Count is null or 0)
        {
            HelpText = Map.IsMouseEdit
                ? StringResources.MapFeature_TapMapToAddPoint
                : createNew;
            return;
        }

        string? distanceBearing = null;
        string? distanceAway = null;
        // Starts from the last GNSS position whether or not the geolocator is listening; in manual
        // capture the map centre is used when present.
        Point2D? current = GeoLocator.LastReceivedPosition;
        if (Map.IsManualCapture && Map.CenterPoint != null)
        {
            current = Map.CenterPoint;
        }

        if (current != null)
        {
            var distance = CapturedPointsSource.Items.Last().DistanceTo(current);
            // The separator appears only when there is a "new" message to separate the distance
            // from.
            var delimiter = string.IsNullOrEmpty(createNew) ? string.Empty : " - ";
            distanceAway =
                $"{distance.GetDistanceDisplayValue(Map.Settings, "distance: ")}{StringResources.MapFeature_AwayLabel}";
            distanceBearing = $"{delimiter}{distanceAway}";
        }

        // With one point, an edit shows the move message. A new line shows only its distance.
        // Otherwise the "new" message is followed by the separator and the distance, when a
        // distance exists.
        if (CapturedPointsSource.Count == 1)
        {
            if (RecordBeingEdited != null)
            {
                HelpText = string.Format(StringResources.MapFeature_MoveFormat, RecordBeingEdited.Name);
                return;
            }

            if (Type == GeoSpatialValueTypes.Line && distanceAway != null)
            {
                HelpText = distanceAway;
                return;
            }

            HelpText = createNew + distanceBearing;
            return;
        }

        if (RecordBeingEdited != null)
        {
            createNew = string.Format(StringResources.MapFeature_AdjustFormat, RecordBeingEdited.Name);
        }

        switch (Type)
        {
            case GeoSpatialValueTypes.Point:
            case GeoSpatialValueTypes.Heatmap:
            case null:
                // Uses the last selected vertex's distance and bearing; with no distance, the
                // point count is shown in brackets when above one, for example "… (3)".
                var lastVertexSelected = CapturedPointGeometries.LastOrDefault(p => p.IsSelected);
                if (!string.IsNullOrEmpty(lastVertexSelected?.DistanceAway))
                {
                    HelpText = string.Format(StringResources.MapFeature_CaptureStatusFormat,
                        createNew,
                        CapturedPointsSource.Count,
                        lastVertexSelected.DistanceAway,
                        lastVertexSelected.DisplayBearing);
                }
                else
                {
                    HelpText = CapturedPointsSource.Count > 1
                        ? $"{createNew} ({CapturedPointsSource.Count})"
                        : createNew;
                }

                break;
            case GeoSpatialValueTypes.Line:
                if (CapturedPointsSource.Count > 1)
                {
                    if (ActiveGeometry?.Geometry is Line2D lineGeometry)
                    {
                        var geoDistance = lineGeometry.Distance;
                        var pointsCount = lineGeometry.Points.Count;
                        // The pending line, when present, includes the current position, so its
                        // length and vertex count take precedence over the active line's.
                        var pending = PendingGeometry?.Geometry as Line2D;
                        if (pending != null)
                        {
                            geoDistance = pending.Distance;
                            pointsCount = pending.Points.Count;
                        }

                        HelpText = string.Format(StringResources.MapFeature_DistanceVerticesFormat,
                            geoDistance.GetDistanceDisplayValue(Map.Settings),
                            pointsCount);
                    }
                    else if (ActiveGeometry?.Geometry is Line3D line3DGeometry)
                    {
                        var geoDistance = line3DGeometry.Distance;
                        var pointsCount = line3DGeometry.Points.Length;
                        var pending3D = PendingGeometry?.Geometry as Line3D;
                        if (pending3D != null)
                        {
                            geoDistance = pending3D.Distance;
                            pointsCount = pending3D.Points.Length;
                        }

                        HelpText = string.Format(StringResources.MapFeature_DistanceVerticesFormat,
                            geoDistance.GetDistanceDisplayValue(Map.Settings),
                            pointsCount);
                    }
                    else
                    {
                        HelpText = string.Format(StringResources.MapFeature_VerticesCountFormat,
                            createNew,
                            CapturedPointsSource.Count);
                    }
                }
                else
                {
                    HelpText = createNew;
                }

                break;
            case GeoSpatialValueTypes.Polygon:
                if (CapturedPointsSource.Count > 1 && ActiveGeometry != null)
                {
                    // Pending area replaces active area when a pending drawing exists. A null or
                    // zero area falls back to the vertex count.
                    var area = Map.GeometryMeasurements.GetArea(ActiveGeometry.Geometry!);
                    if (PendingGeometry?.Geometry != null)
                    {
                        area = Map.GeometryMeasurements.GetArea(PendingGeometry.Geometry);
                    }

                    if (area?.SquareMeters > 0)
                    {
                        HelpText = area.Value.GetAreaDisplayValue(Map.Settings);
                    }
                    else
                    {
                        HelpText = string.Format(StringResources.MapFeature_VerticesCountFormat,
                            createNew,
                            CapturedPointsSource.Count);
                    }
                }
                else
                {
                    HelpText = createNew;
                }

                break;
            case GeoSpatialValueTypes.MultiGeometry:
                HelpText = createNew;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// When points exist but the undo stack is empty, nothing was modified and capture completes at
    /// once. Point capture has no UndoButton, so the null-conditional comparison is false and the
    /// user is always asked. With no points, capture completes straight away.
    /// </summary>
    private async Task Cancel()
    {
        if (CapturedPointsSource.Count > 0)
        {
            var undoButton = MappingButtons!.OfType<UndoButton>().FirstOrDefault();
            if (undoButton?.UndoStackCount == 0)
            {
                // finishing since nothing has been modified
                await Complete();
                return;
            }

            // Offers three outcomes: Finish runs the complete button, Discard completes the same
            // way as an unmodified capture, and Cancel does nothing.
            await UserNotification.ShowWarning(
                string.Format(StringResources.MapFeature_FinishGeometryMessageFormat, FormName),
                StringResources.MapFeature_UnsavedGeometryTitle,
                NotificationAction.ForAction(Finish, StringResources.MapFeature_FinishAction,
                    isDefaultAction: true),
                NotificationAction.ForAction(Discard, StringResources.DontSave, isDefaultAction: true),
                NotificationAction.NoOp(StringResources.Cancel));
        }
        else
        {
            await Complete();
        }
    }

    /// <summary>
    /// Notifies subscribers with arguments (true, null) and awaits their handling task first, so
    /// handlers run while this is still the map's active feature; only after that is the feature
    /// cleared and disposed.
    /// </summary>
    private async Task Complete()
    {
        await NotifyCompleteCapture(new(true, null));
        Map.ActiveMapFeature = null;
        Dispose();
    }

    /// <summary>
    /// Begins mapping the form.
    /// </summary>
    public async Task StartMapping()
    {
        try
        {
            Loading = true;
            GeoSpatialValueTypes? geometryType = null;
            if (GeometryBeingEdited?.Trait.ValueType != null)
            {
                geometryType = (GeoSpatialValueTypes?)GeometryBeingEdited.Trait.ValueType;
            }
            else if (Map.ContextualRecordTypes != null && Map.ContextualRecordTypes.HasRelatedRecordTypes == true)
            {
                var form =
                    (await Map.ContextualRecordTypes.FetchRelatedFormViewModels())
                    .FirstOrDefault(f => f.RecordType == RecordType);
                if (form != null)
                {
                    geometryType = await form.GetGeometryType();
                }
            }

            if (geometryType == null)
            {
                var allTraits = await Storage!.GetRecordTypeTraits(RecordType);
                foreach (var traitType in allTraits)
                {
                    if (traitType.Trait.DataType == DataType.GeoSpatial)
                    {
                        geometryType = (GeoSpatialValueTypes?)traitType.Trait.ValueType;
                        break;
                    }
                }
            }

            // Applies when a record with cached trait data has no geometry selected yet: the first
            // cached geospatial trait with values is loaded, otherwise the first one found in
            // freshly fetched record data.
            if (RecordBeingEdited?.CachedTraitData != null && GeometryBeingEdited == null)
            {
                // check if form has a geospatial value saved and
                // if it does load it as the geometry view model
                var geoSpatialData = RecordBeingEdited.CachedTraitData
                    .Select(v => v.Value)
                    .OfType<GeoSpatialTraitData>().FirstOrDefault(f => f.ValuesCount > 0);
                if (geoSpatialData != null)
                {
                    LoadExistingGeoSpatialData(geoSpatialData);
                }
                else
                {
                    var snapshot = await RecordBeingEdited.FetchRecordData();
                    // The fetched data may contain no geospatial values, in which case nothing is
                    // loaded.
                    var fetchedGeoData = snapshot.Select(d => d.TraitData)
                        .OfType<GeoSpatialTraitData>().FirstOrDefault(f => f.ValuesCount > 0);
                    if (fetchedGeoData != null)
                    {
                        LoadExistingGeoSpatialData(fetchedGeoData);
                    }
                }
            }
            else
            {
                if (GeometryBeingEdited?.GeoValue != null)
                {
                    var editGeomType = LoadGeometryToEdit(GeometryBeingEdited.GeoValue);
                    // A type found earlier wins; the loaded geometry's type fills in only when
                    // nothing else gave one.
                    geometryType ??= editGeomType;
                }
            }

            await StartMapping(geometryType).ConfigureAwait(false);
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// True for the duration of StartMapping.
    /// </summary>
    public bool Loading
    {
        get { return _loading; }
        private set { SetProperty(ref _loading, value); }
    }

    /// <summary>
    /// Uses only the first value of the trait; extra values are logged and ignored.
    /// GeometryBeingEdited is set before the points are loaded, so InvalidateVertexLabels, run by
    /// that load, already sees the edited trait.
    /// </summary>
    private void LoadExistingGeoSpatialData(GeoSpatialTraitData traitData)
    {
        var values = traitData.Values;
        if (values.Length > 1)
        {
            Logger.LogWarning(
                "Multiple GeoTraitData values exist on record " +
                RecordBeingEdited.Name);
        }

        var value = values.FirstOrDefault();
        if (value == null)
        {
            Logger.LogWarning(
                "Failed to find existing geometry data on " + RecordBeingEdited.Name);
            return;
        }

        GeometryBeingEdited = traitData;
        LoadGeometryToEdit(value);
    }

    /// <summary>
    /// Puts the vertices of an existing geometry into the captured points so they can be edited.
    /// A polygon gives the corners of its outer ring, without the closing point that repeats the first.
    /// </summary>
    private void LoadExistingGeometry(IGeometry? geometry)
    {
        // Reduces the geometry to an editable list of points. Lines give all their points,
        // polygons their first ring, and any other or null geometry gives null, which clears the
        // list.
        ICollection<Point2D>? points = geometry switch
        {
            Point2D point => [point],
            Line2D line => line.Points,
            Line3D line => line.Points.ToList<Point2D>(),
            Polygon2D polygon => polygon.Rings.FirstOrDefault(),
            Polygon3D polygon => polygon.Rings.FirstOrDefault()?.ToList<Point2D>(),
            _ => null
        };
        if (geometry is Polygon2D or Polygon3D && points is { Count: > 1 } && Equals(points.First(), points.Last()))
        {
            // A ring A, B, C, A becomes A, B, C. InvalidateActiveGeometry closes it again when
            // drawing.
            points = points.Take(points.Count - 1).ToList();
        }
        ResetCapturedPoints(points);
    }

    /// <summary>
    /// Deserializes the value, loads its points and maps its 2D or 3D kind to Point, Line or
    /// Polygon; anything else gives null.
    /// </summary>
    private GeoSpatialValueTypes? LoadGeometryToEdit(GeospatialValue geoSpatialData)
    {
        var geometry = geoSpatialData.DeserializeGeometry();
        LoadExistingGeometry(geometry);

        switch (geometry?.GeometryType)
        {
            case GeometryType.Point2D:
            case GeometryType.Point3D:
                return GeoSpatialValueTypes.Point;
            case GeometryType.Line2D:
            case GeometryType.Line3D:
                return GeoSpatialValueTypes.Line;
            case GeometryType.Polygon2D:
            case GeometryType.Polygon3D:
                return GeoSpatialValueTypes.Polygon;
        }

        return null;
    }

    /// <summary>
    /// Begins mapping using the provided geometry type.
    /// </summary>
    /// <param name="geometryType">Specify <see langword="null"/> for multi-geometry type.</param>
    private async Task StartMapping(GeoSpatialValueTypes? geometryType)
    {
        Logger.LogInformation("Start mapping {FormName}", FormName);
        SetupMappingButtons(geometryType);

        if (!GeoLocator.IsListening)
        {
            Logger.LogWarning("Geolocator was not started prior to start mapping");
        }

        var startStopButton = MappingButtons?.OfType<StartStopCaptureButton>().FirstOrDefault();
        if (startStopButton != null && !startStopButton.IsSelected)
        {
            if (Map.AutomatedCaptureSettings.IsAuto || RecordBeingEdited == null)
            {
                Logger.LogInformation("Auto start mapping of {FormName}", FormName);
                await startStopButton.SelectCommand.ExecuteAsync().ConfigureAwait(false);
            }
            else
            {
                Logger.LogInformation(
                    "Since this is an edit of existing geometry, it will not be auto-started");
            }
        }

        InvalidateButtonVisibility();
    }

    /// <summary>
    /// Once no feature is active, the handler detaches itself and leaves the selection alone;
    /// otherwise filtering is registered as a handling task.
    /// </summary>
    private void OnPreviewAddRecord(object? sender, PreviewRecordTypeSelectorEventArgs e)
    {
        if (Map.ActiveMapFeature == null)
        {
            Map.ContextualRecordTypes!.PreviewRecordTypeSelection -= OnPreviewAddRecord;
            return;
        }

        e.AddHandlingTask(() => FilterSelectableRecordTypes(e));
    }

    /// <summary>
    /// Keeps only start forms whose geospatial type is Point or none. Forms with types Point, Line
    /// and none are reduced to the Point and none forms. A null list is left as it is.
    /// </summary>
    private async Task FilterSelectableRecordTypes(PreviewRecordTypeSelectorEventArgs e)
    {
        List<RecordType> startForms = [];
        if (e.Msg.StartForms == null)
        {
            return;
        }

        foreach (var form in e.Msg.StartForms)
        {
            var geometryType = await Map.ContextualRecordTypes!.GetGeoSpatialType(form);
            if (geometryType == null || geometryType == GeoSpatialValueTypes.Point)
            {
                startForms.Add(form);
            }
        }

        e.Msg.StartForms = startForms;
    }

    /// <summary>
    /// Prepares points to capture based on the geometry type.
    /// </summary>
    /// <param name="geometryType">The fist geometry type. Specify <see langword="null"/>
    /// for multi-geometry.</param>
    public void SetupMappingButtons(GeoSpatialValueTypes? geometryType)
    {
        // Type is set before the buttons are built because GetIsAutoCaptureMode reads it.
        // MultiGeometry warns the user. If an existing geometry exists, its first part decides the
        // type: points become Point, while any line or polygon becomes Polygon. Without an
        // existing geometry, no buttons are built.
        Logger.LogInformation("Setting up map buttons {FormName}", FormName);
        Type = geometryType;
        InvalidateHelpText();
        switch (Type)
        {
            case GeoSpatialValueTypes.Point:
            case GeoSpatialValueTypes.Heatmap:
            case null:
                SetupPointCaptureButtons();
                break;
            case GeoSpatialValueTypes.Line:
            case GeoSpatialValueTypes.Polygon:
                SetupLinePolygonCaptureButtons();
                break;
            case GeoSpatialValueTypes.MultiGeometry:
                Logger.LogError("Multi-geometry edit requested");
                UserNotification.ShowWarning(StringResources.MapFeature_EditMultiGeometryNotSupportedMessage,
                    StringResources.MapFeature_EditMultiGeometryNotSupportedTitle).SafeFireAndForget();
                if (GeometryBeingEdited?.GeoValue != null)
                {
                    var geometryBeingEdited = GeometryBeingEdited.DeserializeGeometry(0);
                    if (geometryBeingEdited == null)
                    {
                        break;
                    }

                    switch (geometryBeingEdited.GeometryType)
                    {
                        case GeometryType.Point2D:
                        case GeometryType.Point3D:
                            Type = GeoSpatialValueTypes.Point;
                            SetupPointCaptureButtons();
                            break;
                        case GeometryType.Line2D:
                        case GeometryType.Line3D:
                        case GeometryType.Polygon2D:
                        case GeometryType.Polygon3D:
                            Type = GeoSpatialValueTypes.Polygon;
                            SetupLinePolygonCaptureButtons();
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                else
                {
                    Logger.LogError("Creating new multi geometry is not supported");
                }

                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Runs after the buttons exist, because visibility and the pending preview both depend on
        // them.
        InvalidateButtonVisibility();
        InvalidatePendingGeometry();
    }

    private void SetupLinePolygonCaptureButtons()
    {
        // In auto mode, StartStopCaptureButton takes the place of AddPointButton and manual
        // editing is turned off.
        var autoCapture = GetIsAutoCaptureMode();

        if (autoCapture)
        {
            MappingButtons = new List<MapFeatureButton>
            {
                new UndoButton(this),
                new RemovePointButton(this),
                new MovePointButton(this, _positionFilter),
                new StartStopCaptureButton(this, _positionFilter),
                new CompleteCaptureButton(this)
            };
            CanManualEdit = false;
        }
        else
        {
            MappingButtons = new List<MapFeatureButton>
            {
                new UndoButton(this),
                new RemovePointButton(this),
                new MovePointButton(this, _positionFilter),
                new AddPointButton(this, _positionFilter),
                new CompleteCaptureButton(this)
            };
            CanManualEdit = true;
            // Without GNSS and outside mouse edit, manual mode switches the map to manual capture,
            // so the centre point becomes the current position.
            if (!GeoLocator.IsListening && !Map.IsMouseEdit)
            {
                Map.IsManualCapture = true;
            }
        }
    }

    /// <summary>
    /// Point capture is never automatic. A missing saved method counts as manual; any saved method
    /// other than Manual counts as automatic.
    /// </summary>
    private bool GetIsAutoCaptureMode()
    {
        if (Type == GeoSpatialValueTypes.Point)
        {
            return false;
        }

        var savedMethod = Map.AutomatedCaptureSettings?.SavedMethod;
        if (savedMethod == null)
        {
            Logger.LogDebug("No capture mode set, assuming manual");
            return false;
        }

        return savedMethod != CaptureMethod.Manual;
    }

    /// <summary>
    /// Point capture has averaging, moving and completing only, with no undo, remove or start-stop
    /// buttons.
    /// </summary>
    private void SetupPointCaptureButtons()
    {
        MappingButtons = new List<MapFeatureButton>
        {
            new AverageCaptureButton(this, _positionFilter),
            new MovePointButton(this, _positionFilter),
            new CompleteCaptureButton(this)
        };
    }

    /// <summary>
    /// Updates the <see cref="MapFeatureButton.IsVisible"/> property of all
    /// <see cref="MappingButtons"/>.
    /// </summary>
    public void InvalidateButtonVisibility()
    {
        if (MappingButtons == null)
        {
            return;
        }

        var isRecording = GetIsRecording();
        var isAutoCaptureMode = GetIsAutoCaptureMode();
        CanAddNewData = !isRecording && Type != GeoSpatialValueTypes.Point;
        foreach (var button in MappingButtons)
        {
            if (isRecording && isAutoCaptureMode)
            {
                if (button is CompleteCaptureButton or StartStopCaptureButton)
                {
                    button.IsVisible = true;
                }    
                else
                {
                    button.IsVisible = false;
                }
            }
            else
            {
                if (button is AverageCaptureButton)
                {
                    button.IsVisible = !Map.IsManualCapture;
                }
                else
                {
                    button.IsVisible = true;
                }
            }

            button.Invalidate();
        }

        // Overrides the value set by the setup methods on each visibility pass, so manual editing
        // always follows the capture mode.
        CanManualEdit = !isAutoCaptureMode;
    }

    /// <summary>
    /// Gets whether the capture is recording a point location as well as the current
    /// geometrical position on the map.
    /// </summary>
    public bool GetIsRecording()
    {
        var recordButton = MappingButtons?.OfType<StartStopCaptureButton>().FirstOrDefault();
        return recordButton?.IsSelected ??
               MappingButtons?.OfType<AverageCaptureButton>().FirstOrDefault()?.IsSelected ?? false;
    }

    /// <summary>
    /// Raised by NotifyCompleteCapture; handlers may attach a HandlingTask for it to await.
    /// </summary>
    public event EventHandler<CompleteCaptureEventArgs>? CaptureCompleting;

    /// <summary>
    /// Notifies subscribers that geometry has been captured.
    /// </summary>
    protected internal async Task NotifyCompleteCapture(CompleteCaptureEventArgs args)
    {
        CaptureCompleting?.Invoke(this, args);
        if (args.HandlingTask != null)
        {
            await args.HandlingTask;
        }
    }

    /// <summary>
    /// Gets the completed capture geometry.
    /// </summary>
    public IGeometry? GetCapturedGeometry()
    {
        List<Point2D> pointsNonNan =
            GetCapturedPoints()?.Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y)).ToList() ?? [];
        if (pointsNonNan.Count == 0)
        {
            return null;
        }

        switch (Type)
        {
            case GeoSpatialValueTypes.Point:
                return pointsNonNan.FirstOrDefault();
            case GeoSpatialValueTypes.Line:
                return new Line2D(pointsNonNan);
            case GeoSpatialValueTypes.Polygon:
                return new Polygon2D(pointsNonNan);
            case null:
                if (ActiveGeometry != null)
                {
                    switch (ActiveGeometry.GeometryType)
                    {
                        case GeometryType.Line2D:
                            return new Line2D(pointsNonNan);
                        case GeometryType.Polygon2D:
                            return new Polygon2D(pointsNonNan);
                    }
                }


                return null;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    #region subclass

    public void AddCapturedPoint(Point2D point)
    {
        // Each wrapper below edits the source list, so every change runs through
        // OnCapturedGeometriesChanged and redraws.
        CapturedPointsSource.Add(point);
    }

    public bool RemoveCapturedPoint(Point2D point)
    {
        return CapturedPointsSource.Remove(point);
    }

    public void MoveCapturedPoint(int original, int destination)
    {
        CapturedPointsSource.Move(original, destination);
    }

    public int GetIndex(ActiveEditableVertexViewModel vertex)
    {
        // Edit exposes the inner list so IndexOf can find the first point equal to the vertex's
        // point. If it is not found, the vertex's position in CapturedPointGeometries is used
        // instead.
        var index = -1;
        CapturedPointsSource.Edit(a => { index = a.IndexOf(vertex.Point); });
        if (index < 0)
        {
            index = CapturedPointGeometries.IndexOf(vertex);
        }

        return index;
    }

    public void InsertCapturedPoint(int insertIndex, Point2D capturedPoint)
    {
        CapturedPointsSource.Insert(insertIndex, capturedPoint);
    }

    public void RemoveCapturedPointAt(int index)
    {
        CapturedPointsSource.RemoveAt(index);
    }

    public void ClearCapturedPoints()
    {
        CapturedPointsSource.Clear();
    }

    public void AddCapturedPoints(IEnumerable<Point2D> items)
    {
        CapturedPointsSource.AddRange(items);
    }

    public void ReplaceCapturedPoint(int index, Point2D item)
    {
        CapturedPointsSource.ReplaceAt(index, item);
    }

    public void ResetCapturedPoints(ICollection<Point2D>? points)
    {
        // Produces a Clear change followed by an AddRange change, so loaded vertices are drawn
        // without being selected. Null or empty input only clears.
        CapturedPointsSource.Clear();
        if (points is { Count: > 0 })
        {
            CapturedPointsSource.AddRange(points);
        }
    }

    public void RemoveCapturedPointsRange(int index, int count)
    {
        CapturedPointsSource.RemoveRange(index, count);
    }

    #endregion

    private async Task Discard()
    {
        // Completes exactly as an unmodified capture does.
        await Complete();
    }

    private async Task Finish()
    {
        // Completion goes through the complete button's command, the same path as tapping it; a
        // missing button is only logged.
        var completeButton = MappingButtons?.OfType<CompleteCaptureButton>().FirstOrDefault();
        if (completeButton != null)
        {
            await completeButton.SelectCommand.ExecuteAsync();
        }
        else
        {
            Logger.LogError("Failed to find finish button to complete geometry");
        }
    }
}
