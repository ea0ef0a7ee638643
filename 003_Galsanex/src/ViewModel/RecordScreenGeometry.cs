/*
 * Shows one record's geospatial trait value as a map shape and keeps its geometry, label, style
 * and selection in step with both the record and the trait data. Create picks the starting
 * geometry, and the constructor subscribes to the trait data's and the record's Updated events,
 * which lead to Refresh. Clicks go through PerformClick, which chooses between multi-select
 * toggling, a replaced click command, map selection and opening a workspace. Moving a shape runs
 * EditGeometry, then OnGeometryEditCompleted and CompleteGeometryEdit, and finally
 * OnHostMapPropertyChangedDuringMove, which restores visibility once the map's active feature
 * clears. Dispose removes the event subscriptions made by the constructor, UpdateRecordViewModel
 * and SubscribeToFilterChanges.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

public class RecordScreenGeometry : ScreenGeometryViewModel<Record>
{
    private RelayCommand? _closePopupCommand;
    private MapFeatureViewModel? _lastSubscribed;
    private AsyncRelayCommand? _moveCommand;
    private RecordDetailsScreenViewModel? _recordDetails;
    private AsyncRelayCommand? _showStyleSelectorCommand;
    private StyleMetaData? _styleData;
    private ICommand? _toggleLabelCommand;
    private MenuItem? _toggleLabelItem;
    private AsyncRelayCommand? _viewCommand;
    private bool _shouldMoveDown;

    /// <summary>
    /// Returns null when GetGeometry finds no geometry, so callers must handle getting no screen
    /// geometry. Label and IsVisible are set after the constructor has run.
    /// </summary>
    public static RecordScreenGeometry? Create(RecordViewModel record, ISearchableMapViewModel map, IGeospatialGeometryRenderer geoTraitData)
    {
        var geometry = GetGeometry(geoTraitData);
        return geometry is null ? null : new RecordScreenGeometry(record, map, geoTraitData, geometry)
        {
            Label = record.Name,
            IsVisible = true,
        };
    }

    private RecordScreenGeometry(
        RecordViewModel record,
        ISearchableMapViewModel map,
        IGeospatialGeometryRenderer geoTraitData,
        IGeometry geometry)
        : base(record.Record, map.GeoLocator, map.Settings, geometry, map.Logger)
    {
        GeoTraitData = geoTraitData;
        Map = map;

        // ClickCommand and DefaultClickCommand start as the same instance. PerformClick compares
        // the two to detect when another caller has replaced ClickCommand.
        ClickCommand = DefaultClickCommand = new AsyncRelayCommand(OnClick);
        UpdateRecordViewModel(record);

        // The trait data must not be null here. Every trait-data update re-runs Refresh until
        // Dispose removes this handler.
        geoTraitData.TraitData!.Updated += OnGeoTraitDataUpdated;
    }

    /// <summary>
    /// Moves this geometry onto a new record view model. It unsubscribes from the previous record
    /// so its events stop refreshing this shape, and it pushes this geometry's selection state onto
    /// the new record. The previous record is not disposed here.
    /// </summary>
    public void UpdateRecordViewModel(RecordViewModel record)
    {
        // On the first call, made from the constructor, Record has not been assigned yet.
        if (Record is not null)
        {
            Record.Updated -= OnRecordUpdated;
        }

        Icon = record.Record.GetIcon();
        Color = record.Color;
        LabelOffset = record.Record.MetaData?.LabelOffset;
        Record = record;
        record.IsSelected = IsSelected;
        Record.Updated += OnRecordUpdated;
    }

    private void OnGeoTraitDataUpdated(object? sender, EventArgs e) => Refresh();

    /// <summary>
    /// Map is null after Dispose, so late record events do nothing. A disposed Data is treated as a
    /// deleted record: it is deselected on the map if selected and hidden rather than refreshed.
    /// </summary>
    private void OnRecordUpdated(object? sender, EventArgs e)
    {
        if (Map is null)
        {
            return;
        }

        if (Data.IsDisposed)
        {
            Logger.LogDebug("{Name} was deleted. Removing screen geometry", Name);
            if (Map.SelectedRecord == this)
            {
                Map.SelectedRecord = null;
            }

            IsVisible = false;
        }
        else
        {
            Refresh();
        }
    }

    public RecordViewModel Record { get; private set; }

    /// <summary>
    /// ShouldMoveDown is computed once straight away and then recomputed on every filter change.
    /// UnsubscribeFromFilterChanges and Dispose remove the handler again.
    /// </summary>
    public void SubscribeToFilterChanges()
    {
        UpdateViewPosition();
        if (Map?.SearchViewModel?.FilterOptions is { } filterOptions)
        {
            filterOptions.AppliedFiltersChanged += FilterOptions_AppliedFiltersChanged;
        }
    }

    public void UnsubscribeFromFilterChanges()
    {
        if (Map?.SearchViewModel?.FilterOptions is { } filterOptions)
        {
            filterOptions.AppliedFiltersChanged -= FilterOptions_AppliedFiltersChanged;
        }
    }

    /// <summary>
    /// For geopoint traits that have a bounding box, returns a new Point2D at the box's Center, so
    /// a Center of (5, 10) yields Point2D(5, 10). The exception is a deserialized
    /// GeoPointTraitDataRenderer whose MinY equals its MinX; that case, and every other trait,
    /// falls through to the renderer's own Geometry.
    /// </summary>
    public static IGeometry GetGeometry(IGeospatialGeometryRenderer geoTraitData)
    {
        if (geoTraitData.Trait?.ValueType == TraitType.Geopoint && geoTraitData.TraitData?.GeoValue?.BoundingBox is not null)
        {
            if (geoTraitData is not GeoPointTraitDataRenderer { IsDeserialized: true }
                || !Equals(geoTraitData.TraitData.GeoValue.MinY, geoTraitData.TraitData.GeoValue.MinX))
            {
                var (centerX, centerY) = geoTraitData.TraitData.GeoValue.BoundingBox.Center;
                return new Point2D(centerX, centerY);
            }
        }

        return geoTraitData.Geometry;
    }

    /// <summary>
    /// The renderer's key is used first, so this geometry is keyed like its trait value. The base
    /// key applies only when GeoTraitData or its key is null.
    /// </summary>
    public override string GetKey() => GeoTraitData?.GetKey() ?? base.GetKey();

    /// <summary>
    /// Edit, Delete and Export are always added, and Move label only on mobile. Base actions come
    /// after these. Map is assumed to be set here.
    /// </summary>
    protected override void ConfigureActions(ObservableCollection<MenuItem> actions)
    {
        actions.Add(new MenuItem(EditRecord, StringResources.Edit, AppIcon.Edit));
        actions.Add(new MenuItem(DeleteRecord, StringResources.Delete, AppIcon.Delete));
        actions.Add(new MenuItem(ExportRecord, StringResources.Export, AppIcon.Export));

        if (Map!.App.Platform == ApplicationPlatform.Mobile)
        {
            actions.Add(new MenuItem(MoveLabel, StringResources.MoveLabel, AppIcon.MovePoint));
        }

        base.ConfigureActions(actions);
    }

    /// <summary>
    /// The record's own type id wins. The renderer's record type trait is consulted only when the
    /// record or its id is null.
    /// </summary>
    public string? RecordTypeId
    {
        get
        {
            if (Data?.RecordTypeId is not null)
            {
                return Data.RecordTypeId;
            }

            var recordTypeTrait = GeoTraitData?.RecordTypeTrait;
            return recordTypeTrait?.RecordTypeId;

        }
    }

    public IProjectStorage? Storage => Map?.Storage;
    public ISearchableMapViewModel? Map { get; private set; }

    public AsyncRelayCommand DefaultClickCommand { get; }

    public IGeospatialGeometryRenderer? GeoTraitData { get; private set; }

    public ICommand ToggleLabelCommand => _toggleLabelCommand ??= new RelayCommand(ToggleLabel);

    /// <summary>
    /// Work happens only on a real change. The value is then mirrored to the record view model and,
    /// when present, to the label geometry so all three highlight together.
    /// </summary>
    public override bool IsSelected
    {
        get => base.IsSelected;
        set
        {
            if (base.IsSelected != value)
            {
                base.IsSelected = value;
                Record.IsSelected = value;

                if (HasLabelGeometry)
                {
                    var labelGeometry = GetLabelGeometryViewModel();
                    labelGeometry!.IsSelected = value;
                }
            }
        }
    }

    public bool ShouldMoveDown
    {
        get => _shouldMoveDown;
        set => SetProperty(ref _shouldMoveDown, value);
    }

    /// <summary>
    /// False only for relationship traits. A missing renderer or trait counts as movable.
    /// </summary>
    public bool CanMove => GeoTraitData?.Trait?.IsRelationship() != true;

    public RecordDetailsScreenViewModel? RecordDetails => _recordDetails;

    public RelayCommand ClosePopupCommand => _closePopupCommand ??= new RelayCommand(ClosePopup);
    public AsyncRelayCommand MoveCommand => _moveCommand ??= new AsyncRelayCommand(MoveGeometry);
    public AsyncRelayCommand ViewCommand => _viewCommand ??= new AsyncRelayCommand(ViewRecord);

    /// <summary>
    /// A missing metadata object or a null flag counts as overridable; only an explicit false
    /// blocks overriding.
    /// </summary>
    public bool IsStyleOverridable => Data?.RecordType.MetaData?.StyleOverrideable != false;

    public AsyncRelayCommand ShowStyleSelectorCommand => _showStyleSelectorCommand ??= new AsyncRelayCommand(ShowStyleSelector);

    /// <summary>
    /// Lookup order is the local override, then the record's style, then the record type's style. A
    /// change recomputes form icon visibility and raises notifications for the two properties
    /// derived from it.
    /// </summary>
    public StyleMetaData StyleData
    {
        get => _styleData ?? Data!.Style ?? Data!.RecordType.Style;
        set
        {
            if (SetProperty(ref _styleData, value))
            {
                var styleData = value;
                InvalidateFormIconVisibility(styleData);
                OnPropertyChanged(nameof(StrokeThickness));
                OnPropertyChanged(nameof(LineStyle));
            }
        }
    }

    /// <summary>
    /// Solid is stored as a null LineStyle, and other values are stored as their int. The record
    /// copy is assigned through StyleData, so it lands in the local override and raises
    /// notifications. The base value is updated in every case.
    /// </summary>
    public override StrokeStyle LineStyle
    {
        get => StyleData?.GetLineStyle(base.LineStyle) ?? StrokeStyle.Solid;
        set
        {
            if (StyleData is not null)
            {
                if (value == StrokeStyle.Solid)
                {
                    if (StyleData.LineStyle.HasValue)
                    {
                        StyleData = StyleData with
                        {
                            LineStyle = null
                        };
                    }
                }
                else
                {
                    StyleData = StyleData with
                    {
                        LineStyle = (int)value
                    };
                }

            }

            base.LineStyle = value;
        }
    }

    /// <summary>
    /// Zero when there is no style or no thickness in it.
    /// </summary>
    public override double StrokeThickness => StyleData?.StrokeThickness ?? 0;

    /// <summary>
    /// A style scale takes precedence over the base scale. The setter copies the style only when
    /// the value differs, which avoids redundant StyleData notifications.
    /// </summary>
    public override double Scale
    {
        get => StyleData?.Scale ?? base.Scale;
        set
        {
            if (StyleData is not null && !Equals(StyleData.Scale, value))
            {
                StyleData = StyleData with { Scale = value };
            }

            base.Scale = value;
        }
    }

    /// <summary>
    /// Starts true and is recalculated by InvalidateFormIconVisibility during style refreshes and
    /// detail loading.
    /// </summary>
    private bool _showFormIcon = true;
    public bool ShowFormIcon
    {
        get => _showFormIcon;
        set
        {
            SetProperty(ref _showFormIcon, value);
        }
    }

    /// <summary>
    /// Map and GeoTraitData are cleared, so handlers that still fire afterwards take their null
    /// early exits. The record view model and any loaded details are owned and disposed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {

            if (Map?.SearchViewModel?.FilterOptions is { } filterOptions)
            {
                filterOptions.AppliedFiltersChanged -= FilterOptions_AppliedFiltersChanged;
            }

            Record.Updated -= OnRecordUpdated;
            Record.Dispose();
            _recordDetails?.Dispose();
            _recordDetails = null;
            Map = null;
            if (GeoTraitData?.TraitData is not null)
            {
                GeoTraitData.TraitData.Updated -= OnGeoTraitDataUpdated;
            }
            GeoTraitData = null;
        }

        base.Dispose(disposing);
    }

    private void MoveLabel(MenuItem obj) => LaunchLabelEditMode();

    public void LaunchLabelEditMode()
    {
        if (Map is IEditableMapViewModel editableMap)
        {
            editableMap.LaunchLabelEditMode(this);
        }
    }

    /// <summary>
    /// Relationship traits get a label only when exactly one value exists. For example, two related
    /// values give null, while one value uses the base label.
    /// </summary>
    public override ScreenGeometryViewModel? GetLabelGeometryViewModel() =>
        GeoTraitData?.Trait?.IsRelationship() == true
        && GeoTraitData.RecordData.TraitData.ValuesCount != 1 ? null : base.GetLabelGeometryViewModel();

    private async Task ExportRecord(MenuItem menuItem)
    {
        // The report is generated for a one-element list holding just this record.
        await RecordMultiSelectViewModel.ShowGenerateReport(Data.RecordType, Storage!, true, new List<Record>() { Data })
            .ConfigureAwait(false);
    }

    private async Task DeleteRecord(MenuItem menuItem)
    {
        await RecordDeletionManager.PromptDelete(Record);
    }

    private Task EditRecord(MenuItem menuItem) => new EditRecordMessage(Data.RecordType, Data).Show();

    /// <summary>
    /// PerformClick runs on the thread pool through Task.Run.
    /// </summary>
    private Task OnClick() => Task.Run(PerformClick);

    /// <summary>
    /// Keeps the toggle menu item's text and icon matching IsLabelVisible. This applies only after
    /// GetToggleLabelMenuItem has created the item.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName?.Equals(nameof(IsLabelVisible)) == true && _toggleLabelItem is not null)
        {
            _toggleLabelItem.Text = IsLabelVisible ? StringResources.Label_Hide : StringResources.Label_Show;
            _toggleLabelItem.Icon = IsLabelVisible ? AppIcon.VisibilityOff : AppIcon.VisibilityOn;
        }
    }

    /// <summary>
    /// The label shares this geometry's click command, so clicking the label behaves like clicking
    /// the shape.
    /// </summary>
    protected override ScreenGeometryViewModel? CreateLabelGeometryViewModel(Point2D geometry)
    {
        var label = base.CreateLabelGeometryViewModel(geometry);
        if (label is not null)
        {
            label.ClickCommand = ClickCommand;
        }

        return label;
    }

    /// <summary>
    /// Created lazily in the Hide state; later IsLabelVisible changes update it through
    /// OnPropertyChanged.
    /// </summary>
    public MenuItem GetToggleLabelMenuItem() => _toggleLabelItem ??= new MenuItem(
        StringResources.Label_Hide,
        AppIcon.VisibilityOff,
        ToggleLabelCommand);

    private void ToggleLabel() => IsLabelVisible = !IsLabelVisible;

    /// <summary>
    /// Checks run in order: multi-select toggles selection, a replaced ClickCommand runs instead of
    /// the default, an editable map selects this record, and otherwise the record workspace opens.
    /// Every path returns true.
    /// </summary>
    public async Task<bool> PerformClick()
    {
        if (Map?.IsMultiSelectMode == true)
        {
            IsSelected = !IsSelected;
            return true;
        }

        if (ClickCommand != DefaultClickCommand && ClickCommand is not null)
        {
            await ClickCommand.ExecuteAsync().ConfigureAwait(false);
            return true;
        }

        if (Map is IEditableMapViewModel editableMap)
        {
            editableMap.SelectedRecord = this;
            return true;
        }

        await ViewRecord().ConfigureAwait(false);
        return true;
    }

    public Task ViewRecord()
        => new WorkspaceHostMessage(Data, WorkspaceType.Default)
        {
            Animation = AnimationType.SlideDown
        }.Show();

    /// <summary>
    /// Attributes come from the record's cached trait data keys. The last search is passed on only
    /// when it has both record type filters and trait filters.
    /// </summary>
    private Task ShowStyleSelector()
    {
        IEnumerable<Trait>? attributes = Data.CachedTraitData?.Select(t => t.Key.Trait);
        var editStyleMessage = EditStyleMessage.Create(attributes, Data, Data.RecordType);

        // Include current filter lasting search
        if (Map?.SearchViewModel?.LastSearch is RecordQuery lastQuery)
        {
            if (lastQuery.RecordTypeFilters?.Length > 0 && lastQuery.TraitFilters?.Length > 0)
            {
                editStyleMessage.CurrentFilter = lastQuery;
            }
        }

        // HandleStyleChangeResult removes this subscription again.
        editStyleMessage.Hidden += OnStyleMessageHidden;

        return editStyleMessage.Show();
    }

    /// <summary>
    /// The async void event handler wraps its work in args.HandleAsync.
    /// </summary>
    private async void OnStyleMessageHidden(object? styleMsg, AsyncEventArgs args) =>
        await args.HandleAsync(async () => await HandleStyleChangeResult((EditStyleMessage?)styleMsg!)).ConfigureAwait(false);

    /// <summary>
    /// Unsubscribing first means each message's Hidden event is handled only once. A cancelled
    /// dialog leaves the shape untouched, and any other result refreshes geometry, label and style.
    /// </summary>
    private Task HandleStyleChangeResult(EditStyleMessage msg)
    {
        msg.Hidden -= OnStyleMessageHidden;

        if (msg.Result == EditStyleMessage.EditStyleResult.Cancelled)
        {
            return Task.CompletedTask;
        }

        Logger.LogDebug("Refreshing style information for {Name}", Name);

        Refresh();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Records an analytics event tagged with the geometry type, then edits the trait data this
    /// shape renders.
    /// </summary>
    private async Task MoveGeometry()
    {
        Logger.LogInformation("Adjusting existing geometry from map screen");

        Storage.App?.TrackEvent("MoveGeometry-Map", new Dictionary<string, string>
        {
            { "GeometryType", GeometryType.ToString() }
        });

        await EditGeometry(GeoTraitData?.TraitData).ConfigureAwait(false);
    }

    /// <summary>
    /// Only works on editable maps. It deselects this record so its popup closes, then installs a
    /// MapFeatureViewModel for the trait data and hides this shape while editing. It subscribes to
    /// capture completion and to map property changes, and those handlers undo the hiding and the
    /// subscriptions.
    /// </summary>
    protected internal async Task EditGeometry(GeoSpatialTraitData? traitData = null)
    {
        if (Map is not IEditableMapViewModel editableMap)
        {
            return;
        }

        editableMap.SelectedRecord = null;
        if (editableMap.App.Platform != ApplicationPlatform.Mobile)
        {
            await Task.Delay(100).ConfigureAwait(false);
        }

        _lastSubscribed = new MapFeatureViewModel(Data.RecordType, editableMap, Data)
        {
            CanManualEdit = true,
            GeometryBeingEdited = traitData,
        };
        editableMap.ActiveMapFeature = _lastSubscribed;

        // Manual capture is switched on only when neither the geolocator is listening nor mouse
        // editing is active.
        if (!editableMap.GeoLocator.IsListening && !editableMap.IsMouseEdit)
        {
            editableMap.IsManualCapture = true;
        }

        IsVisible = false;
        _lastSubscribed.CaptureCompleting += OnGeometryEditCompleted;
        editableMap.PropertyChanged += OnHostMapPropertyChangedDuringMove;

        if ((GetLastPoint() ?? GetLabelPoint()) is { } lastPoint)
        {
            // Resetting to null first ensures that assigning the same point still raises a change
            // and recentres the map.
            if (editableMap.CenterPoint == lastPoint)
            {
                editableMap.CenterPoint = null;
            }

            editableMap.CenterPoint = lastPoint;
        }

        // A listening geolocator with a polygon-like geometry goes through the capture setup
        // message. Points, lines and non-listening sessions start mapping directly.
        if (GeoLocator?.IsListening == true && GeometryType is not (GeometryType.Point2D or GeometryType.Line2D))
        {
            await new CaptureSetupMessage(_lastSubscribed, true).Show().ConfigureAwait(false);
        }
        else
        {
            await editableMap.ActiveMapFeature!.StartMapping().ConfigureAwait(false);
        }

        Logger.LogDebug("Launched edit mode to edit {EditedId}", editableMap.ActiveMapFeature?.GeometryBeingEdited?.Id);
    }

    /// <summary>
    /// Only acts when ActiveMapFeature becomes null, which ends both completed and aborted edits.
    /// It restores the shape and its label, drops both subscriptions and reselects this record.
    /// </summary>
    private void OnHostMapPropertyChangedDuringMove(object? sender, PropertyChangedEventArgs e)
    {
        if (!e.PropertyName.Equals(nameof(IEditableMapViewModel.ActiveMapFeature)))
        {
            return;
        }

        if (Map is not IEditableMapViewModel editableMap || editableMap.ActiveMapFeature is not null)
        {
            return;
        }

        IsVisible = true;
        if (editableMap.ScreenGeometry is null)
        {
            Logger.LogWarning("Failed to restore moved screen geometry");
        }
        else if (HasLabelGeometry)
        {
            var label = GetLabelGeometryViewModel();
            if (label is null)
            {
                Logger.LogWarning("Failed to find label");
            }
            else
            {
                label.IsLabelVisible = true;
                label.IsVisible = true;
            }
        }


        editableMap.PropertyChanged -= OnHostMapPropertyChangedDuringMove;
        if (_lastSubscribed is not null)
        {
            _lastSubscribed.CaptureCompleting -= OnGeometryEditCompleted;
        }

        editableMap.SelectedRecord = this;
    }

    /// <summary>
    /// An aborted capture only unsubscribes and leaves restoration to
    /// OnHostMapPropertyChangedDuringMove. A capture for a different record is logged and left
    /// unhandled. Otherwise the save is queued as a handling task and the event is marked handled.
    /// </summary>
    private void OnGeometryEditCompleted(object? sender, CompleteCaptureEventArgs e)
    {
        if (e.Aborted)
        {
            Logger.LogInformation("Geometry editing was cancelled");
            if (_lastSubscribed is not null)
            {
                _lastSubscribed.CaptureCompleting -= OnGeometryEditCompleted;
            }

            return;
        }
        else
        {
            Logger.LogDebug("Handling edit of existing geometry from map screen");
        }

        var activeFeature = (MapFeatureViewModel)sender!;
        if (activeFeature.RecordBeingEdited != Data)
        {
            Logger.LogWarning($"The record being edited '{activeFeature.RecordBeingEdited.Name}' does not match '{Data.Name}'");
            Logger.LogError("Cannot complete geometry edit. Records do not match");
            return;
        }

        e.AddHandlingTask(async () => await CompleteGeometryEdit(activeFeature));
        e.Handled = true;
    }

    /// <summary>
    /// The captured geometry replaces the displayed one, and the label is rebuilt from it. The
    /// shape is shown again and saved only when both trait data and geometry exist, and the record
    /// is then reselected.
    /// </summary>
    private async Task CompleteGeometryEdit(MapFeatureViewModel activeFeature)
    {
        activeFeature.CaptureCompleting -= OnGeometryEditCompleted;

        var newGeometry = activeFeature.GetCapturedGeometry();
        if (newGeometry is not null)
        {
            Logger.LogDebug("Updating the geometry after completing the edit from the map screen");
            Geometry = newGeometry;
        }

        if (HasLabelGeometry)
        {
            var labelGeometry = CreateLabelGeometry();
            var label = GetLabelGeometryViewModel();
            label!.Geometry = labelGeometry;
        }

        var newTraitData = activeFeature.GeometryBeingEdited;
        IsVisible = true;

        if (newTraitData is not null && newGeometry is not null)
        {
            // A capture that returned no geometry is not saved, so the stored geometry is kept.
            await SaveGeometry(newTraitData, newGeometry).ConfigureAwait(false);
        }
        else
        {
            Logger.LogError("Failed to save edits to map geometry");
        }

        Logger.LogInformation("Completing Geometry edit on {Name}", Name);
        if (Map is IEditableMapViewModel editableMap)
        {
            editableMap.SelectedRecord = this;
        }

        Logger.LogDebug("Geometry edit completed on {Name}", Name);
    }

    /// <summary>
    /// Pairs the record, the renderer's record type trait and the edited trait data into
    /// RecordData. It obtains an editor from TraitDataEditor.Create, sets the new geometry and
    /// commits. The cast requires the editor to be a GeoSpatialTraitDataEditor.
    /// </summary>
    private async Task SaveGeometry(GeoSpatialTraitData editedTraitData, IGeometry newGeometry)
    {
        Logger.LogInformation("Saving edited geometry");
        var data = new RecordData<GeoSpatialTraitData>(this.Data, GeoTraitData!.RecordTypeTrait!, editedTraitData, Storage!);
        var editor = (GeoSpatialTraitDataEditor)await TraitDataEditor.Create(data, Storage!).ConfigureAwait(false);

        editor.Geometry = newGeometry;
        await editor.Commit().ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the selection only when this record is the one selected on an editable map; otherwise
    /// it just logs a warning.
    /// </summary>
    private void ClosePopup()
    {
        if (Map is IEditableMapViewModel editableMap && editableMap.SelectedRecord == this)
        {
            editableMap.SelectedRecord = null;
        }
        else
        {
            Logger.LogWarning("Failed to close popup {Name}", Name);
        }
    }

    /// <summary>
    /// Existing details are reloaded with their current message. For a first load, CompareExchange
    /// lets only one new instance be published. A caller that loses the race disposes its own
    /// instance and returns without waiting for the winner's load. RecordDetails is announced only
    /// after loading finishes.
    /// </summary>
    public async Task LoadDetails()
    {
        if (_recordDetails != null)
        {
            await _recordDetails.Load(_recordDetails.Message)
                .ConfigureAwait(false);
            return;
        }

        var recordDetails = new RecordDetailsScreenViewModel(Storage!.App, Storage, Logger);
        var assigned = Interlocked.CompareExchange(ref _recordDetails, recordDetails, null);
        if (assigned is not null)
        {
            recordDetails.Dispose();
            return;
        }

        Logger.LogInformation("Loading map selected '{Name}' details", Name);
        InvalidateFormIconVisibility(Data?.Style ?? StyleData);
        var message = new RecordGeometryDetailsMessage(this);
        await recordDetails.Load(message)
            .ConfigureAwait(false);

        OnPropertyChanged(nameof(RecordDetails));
        Logger.LogDebug("Loaded {Name}", Name);
    }

    /// <summary>
    /// Geometry is copied only when it differs from the renderer's. If the trait data is inactive,
    /// the current geometry is kept and the method returns early, which also skips the label and
    /// style updates. Otherwise the label geometry is rebuilt from the new shape.
    /// </summary>
    public void Refresh()
    {
        if (!Equals(Geometry, GeoTraitData!.Geometry))
        {
            if (!GeoTraitData!.TraitData!.IsActive)
            {
                Logger.LogDebug(
                    "Geometry for {Name} is stale. Retaining current Geometry {Hashcode}",
                    Name, GetHashCode());
                return;
            }

            Logger.LogInformation("Refreshing geometry data for {Name}: {Geometry} -> {DisplayText} {Hashcode}",
                Name, Geometry, GeoTraitData.TraitData?.DisplayText ?? GeoTraitData.Geometry?.ToString(), GetHashCode());
            Geometry = GeoTraitData!.Geometry;

            if (HasLabelGeometry)
            {
                var label = GetLabelGeometryViewModel()!;
                label.Geometry = CreateLabelGeometry();
            }
        }

        Label = Data.Name;
        InvalidateStyle();
    }

    /// <summary>
    /// Color and icon come from the record itself. The notifications make bindings re-read
    /// StyleData and its derived thickness and scale.
    /// </summary>
    private void InvalidateStyle()
    {
        Color = Data.Color;
        Icon = (AppIcon)Data.Icon;
        InvalidateFormIconVisibility(StyleData);
        OnPropertyChanged(nameof(StyleData));
        OnPropertyChanged(nameof(StrokeThickness));
        OnPropertyChanged(nameof(Scale));
    }

    /// <summary>
    /// Non-overridable types always show the form icon. Otherwise it is hidden when there is no
    /// style or the style repeats the record's color and icon, and shown when either of them
    /// differs. For example, a style whose color matches the record's but whose icon does not shows
    /// the icon.
    /// </summary>
    private void InvalidateFormIconVisibility(StyleMetaData? styleData)
    {
        if (!IsStyleOverridable)
        {
            ShowFormIcon = true;
            return;
        }

        if (styleData == null || (styleData.Color == Data.Color && styleData.Icon == Data.Icon))
        {
            ShowFormIcon = false;
        }
        else
        {

            ShowFormIcon = true;
        }
    }

    private void FilterOptions_AppliedFiltersChanged(object? sender, AsyncEventArgs e)
    {
        UpdateViewPosition();
    }

    /// <summary>
    /// True when at least one filter is applied. A missing map, search view model or filter list
    /// counts as zero, giving false.
    /// </summary>
    private void UpdateViewPosition()
    {
        ShouldMoveDown = (Map?.SearchViewModel?.FilterOptions.AppliedFilters?.Count ?? 0) > 0;
    }
}
