using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Georeferencing;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using GARRINIX.CoordinateSystems;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.ViewModel.Georeferencing;

/// <summary>
/// Guides the surveyor through adding control points to a single raster image: place a point on the image,
/// then give that same real-world location a position on the map. Three GCPs are the minimum for the affine
/// transform; residual feedback (US 3.4) and the overlay (US 3.5) build on the same GCP collection as later steps.
/// </summary>
public class GeoreferenceImageViewModel : ScreenViewModel<GeoreferenceImageMessage>
{
    /// <summary>Per-point residual pixel distance below which a GCP reads as working well.</summary>
    private const double GoodResidualPixels = 3.0;

    /// <summary>Per-point residual pixel distance below which a GCP reads as marginal, not failed.</summary>
    private const double WarningResidualPixels = 4.0;

    /// <summary>Approximate ground distance of one degree of latitude, used for the meter-scale RMSE estimate.</summary>
    private const double MetersPerDegreeLatitude = 111320.0;

    /// <summary>
    /// Minimum resolved control points before the per-point residual breakdown is surfaced; below this a
    /// leave-one-out fit has too little redundancy to mean much (a 3-point fit fits its own points exactly).
    /// </summary>
    private const int PointResidualMinimumGcpCount = 5;

    private readonly IDataStorage _storage;
    private readonly IAppSettings _settings;
    private readonly IProjectStorage _projectStorage;
    private readonly ISpatialReferenceDirectory _spatialReferenceDirectory;
    private readonly IMapCoordinateProjector _mapCoordinateProjector;
    private readonly ILoggerFactory? _loggerFactory;

    private readonly Stack<UndoAction> _undoStack = [];
    private GcpItemViewModel? _activeGcp;
    private GeoreferenceStep _currentStep;
    private GcpInputMethod? _currentMethod;
    private GcpInputMethod? _lastUsedMethod;
    private bool _isMethodPickerVisible;
    private GeoreferenceStep _editReturnStep = GeoreferenceStep.Review;
    private AffineTransformParameters? _transform;
    private double? _rmsePixels;
    private double? _rmseMeters;
    private GcpItemViewModel? _worstGcp;
    private double _overlayOpacity = 0.62;

    public GeoreferenceImageViewModel(IDataStorage storage, IAppSettings settings, IProjectStorage projectStorage, ISpatialReferenceDirectory spatialReferenceDirectory, IMapCoordinateProjector mapCoordinateProjector, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _projectStorage = projectStorage ?? throw new ArgumentNullException(nameof(projectStorage));
        _spatialReferenceDirectory = spatialReferenceDirectory ?? throw new ArgumentNullException(nameof(spatialReferenceDirectory));
        _mapCoordinateProjector = mapCoordinateProjector ?? throw new ArgumentNullException(nameof(mapCoordinateProjector));
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Coordinate entry for the "Use coordinates" method. Recreated alongside the other method view models
    /// in <see cref="ScreenViewModel{TMessage}.OnAppearing"/> because <see cref="ViewModelBase"/> disposal
    /// constrains the presenter from reopening a disposed instance.
    /// </summary>
    public CoordinateEntryViewModel? CoordinateEntry { get; private set; }

    /// <summary>
    /// GPS capture for the "Use GPS" method. Recreated alongside the other method view models alongside
    /// <see cref="CoordinateEntry"/>.
    /// </summary>
    public GpsCaptureViewModel? GpsCapture { get; private set; }

    /// <summary>
    /// Record picker for the "Pick a record" method. Recreated alongside the other method view models
    /// alongside <see cref="CoordinateEntry"/>.
    /// </summary>
    public RecordPickerViewModel? RecordPicker { get; private set; }

    /// <summary>
    /// Every control point collected so far, in the order they were added.
    /// </summary>
    public ObservableCollection<GcpItemViewModel> Gcps { get; } = [];

    /// <summary>
    /// The control point currently being edited, or <c>null</c> while the flow waits to start a new one
    /// (e.g. the last point was just completed from review and more are wanted). Only the active point
    /// carries <see cref="GcpItemViewModel.IsActive"/>.
    /// </summary>
    public GcpItemViewModel? ActiveGcp
    {
        get => _activeGcp;
        private set
        {
            // The previous active point is kept so its IsActive flag can be cleared. This keeps
            // exactly one GCP marked active.
            GcpItemViewModel? previous = _activeGcp;

            if(SetProperty(ref _activeGcp, value))
            {
                if(previous != null)
                {
                    previous.IsActive = false;
                }

                if(_activeGcp != null)
                {
                    _activeGcp.IsActive = true;
                }

                OnPropertyChanged(nameof(PredictedMapPosition));
            }
        }
    }

    /// <summary>
    /// Which of the steps the surveyor is currently performing; used by the view to show the matching
    /// instruction and control panel.
    /// </summary>
    public GeoreferenceStep CurrentStep
    {
        get => _currentStep;
        private set
        {
            if(SetProperty(ref _currentStep, value))
            {
                NotifyFlowStateChanged();
            }
        }
    }

    /// <summary>
    /// Which map-position input method is currently active; <c>null</c> outside
    /// <see cref="GeoreferenceStep.SetMapPosition"/> until the surveyor picks one.
    /// </summary>
    public GcpInputMethod? CurrentMethod
    {
        get => _currentMethod;
        private set
        {
            if(SetProperty(ref _currentMethod, value))
            {
                NotifyFlowStateChanged();
            }
        }
    }

    /// <summary>Last method that was used, remembered for the next point.</summary>
    public GcpInputMethod? LastUsedMethod
    {
        get => _lastUsedMethod;
        private set => SetProperty(ref _lastUsedMethod, value);
    }

    /// <summary>
    /// Whether the full method grid is shown above the method rail. Shown when no method has been chosen yet
    /// and when the surveyor taps "Change method".
    /// </summary>
    public bool IsMethodPickerVisible
    {
        get => _isMethodPickerVisible;
        private set
        {
            if(SetProperty(ref _isMethodPickerVisible, value))
            {
                NotifyFlowStateChanged();
            }
        }
    }

    /// <summary>
    /// Whether the compact method rail (title row, method pills, and the chosen method's own control) is
    /// shown; the surveyor lands here when the active point can reuse the last-used method.
    /// </summary>
    public bool IsMethodRailVisible => CurrentStep == GeoreferenceStep.SetMapPosition
        && !IsMethodPickerVisible
        && CurrentMethod.HasValue;

    public bool IsImageStep => CurrentStep == GeoreferenceStep.PickImagePoint;

    public bool IsMapStep => CurrentStep == GeoreferenceStep.SetMapPosition;

    public bool IsReviewStep => CurrentStep == GeoreferenceStep.Review;

    /// <summary>Whether the image-point step already has a saved point to show as a done chip.</summary>
    public bool IsImageStepDone => CurrentStep != GeoreferenceStep.PickImagePoint;

    /// <summary>Whether the map-position step already has a saved point to show as a done chip.</summary>
    public bool IsMapStepDone => CurrentStep == GeoreferenceStep.Review;

    /// <summary>Whether the idle map-panel placeholder copy should be shown instead of completed markers.</summary>
    public bool IsMapPlaceholderVisible => CurrentStep == GeoreferenceStep.PickImagePoint && CompleteCount == 0;

    /// <summary>
    /// Whether <see cref="CoordinateEntry"/> backs the current map-position step. Mirrors <see cref="IsMethodActive"/>
    /// using <see cref="GcpInputMethod.EnterCoordinates"/>.
    /// </summary>
    public bool IsCoordinateEntryVisible => IsMethodActive(GcpInputMethod.EnterCoordinates);

    /// <summary>
    /// Whether <see cref="GpsCapture"/> backs the current map-position step. Mirrors <see cref="IsMethodActive"/>
    /// using <see cref="GcpInputMethod.UseGps"/>.
    /// </summary>
    public bool IsGpsCardVisible => IsMethodActive(GcpInputMethod.UseGps);

    /// <summary>
    /// Whether <see cref="RecordPicker"/> backs the current map-position step. Mirrors
    /// <see cref="IsMethodActive"/> using <see cref="GcpInputMethod.PickRecord"/>.
    /// </summary>
    public bool IsRecordPickerVisible => IsMethodActive(GcpInputMethod.PickRecord);

    /// <summary>
    /// Whether the surveyor is currently placing a point by tapping the map panel. Mirrors
    /// <see cref="IsMethodActive"/> using <see cref="GcpInputMethod.PickOnMap"/>.
    /// </summary>
    public bool IsPickOnMapActive => IsMethodActive(GcpInputMethod.PickOnMap);

    /// <summary>
    /// The fitted transform, or <c>null</c> while fewer than 3 complete GCPs exist. The overlay (US 3.5)
    /// is visible while this is non-null.
    /// </summary>
    public AffineTransformParameters? Transform
    {
        get => _transform;
        private set
        {
            if(SetProperty(ref _transform, value))
            {
                OnPropertyChanged(nameof(HasTransform));
                OnPropertyChanged(nameof(PredictedMapPosition));
            }
        }
    }

    /// <summary>Whether <see cref="Transform"/> has been calculated, driving the overlay's visibility.</summary>
    public bool HasTransform => Transform != null;

    /// <summary>Root-mean-square pixel error of all complete GCPs against the current transform, or <c>null</c>.</summary>
    public double? RmsePixels
    {
        get => _rmsePixels;
        private set
        {
            if(SetProperty(ref _rmsePixels, value))
            {
                OnPropertyChanged(nameof(RmseDisplay));
                OnPropertyChanged(nameof(RmseState));
                OnPropertyChanged(nameof(HasFitQuality));
                OnPropertyChanged(nameof(IsFitQualityVisible));
            }
        }
    }

    /// <summary>Root-mean-square error estimate, in meters, or <c>null</c>.</summary>
    public double? RmseMeters
    {
        get => _rmseMeters;
        private set
        {
            if(SetProperty(ref _rmseMeters, value))
            {
                OnPropertyChanged(nameof(RmseDisplay));
            }
        }
    }

    /// <summary>Combined display string for <see cref="RmsePixels"/> and <see cref="RmseMeters"/>, or empty.</summary>
    public string RmseDisplay => RmsePixels.HasValue && RmseMeters.HasValue
        ? string.Format(StringResources.GcpRmseFormat, RmsePixels, RmseMeters)
        : string.Empty;

    /// <summary>Calm band for the panel-level RMSE value, derived from <see cref="RmsePixels"/>.</summary>
    public GcpResidualState RmseState => RmsePixels switch
    {
        null => GcpResidualState.Unknown,
        <= GoodResidualPixels => GcpResidualState.Good,
        <= WarningResidualPixels => GcpResidualState.Warning,
        _ => GcpResidualState.Bad
    };

    /// <summary>Whether <see cref="RmsePixels"/> is currently available; drives the quality readout's visibility.</summary>
    public bool HasFitQuality => RmsePixels.HasValue;

    /// <summary>
    /// Whether the review page should show the fit-quality readout: on the review page once
    /// <see cref="RmsePixels"/> is available, which requires more than three complete GCPs.
    /// </summary>
    public bool IsFitQualityVisible => IsReviewStep && HasFitQuality;

    /// <summary>
    /// The complete GCP with the highest per-point residual, when clearly distinguishable from the others;
    /// <c>null</c> otherwise (e.g. an exact fit, too few GCPs, or no single outlier). See US 3.4.
    /// </summary>
    public GcpItemViewModel? WorstGcp
    {
        get => _worstGcp;
        private set => SetProperty(ref _worstGcp, value);
    }

    /// <summary>
    /// Where <see cref="Transform"/> maps the <see cref="ActiveGcp"/>'s current image point, for the live
    /// predicted-marker the surveyor uses as a hint while typing coordinates (US 3.6). <c>null</c> until
    /// there is a transform and an image point to predict from.
    /// </summary>
    public Point2D? PredictedMapPosition
    {
        get
        {
            GcpItemViewModel? gcp = ActiveGcp;

            // Nothing is predicted once the active point has its own map point; the marker is only
            // a hint while one is still missing.
            if(Transform is null || gcp is null || !gcp.HasImagePoint || gcp.HasMapPoint)
            {
                return null;
            }

            (double latitude, double longitude) = Transform.Transform(gcp.PixelX!.Value, gcp.PixelY!.Value);

            return new Point2D(latitude, longitude);
        }
    }

    /// <summary>Overlay opacity (0-1) the surveyor sets with the visibility toggle/slider.</summary>
    public double OverlayOpacity
    {
        get => _overlayOpacity;
        set => SetProperty(ref _overlayOpacity, value);
    }

    /// <summary>How many GCPs currently have both an image and a map point; drives the UI's count/tick-marks.</summary>
    public int CompleteCount => Gcps.Count(g => g.IsComplete);

    /// <summary>"Done" is available once at least 3 GCPs exist and the transform can be fit.</summary>
    public bool CanReview => CompleteCount >= 3 && HasTransform;

    /// <summary>
    /// "Import georeferenced GIS file" is available whenever <see cref="CanReview"/> holds, not only
    /// once already on the review page, so it is not gated on <see cref="IsReviewStep"/>.
    /// </summary>
    public bool CanImport => CanReview;

    /// <summary>False while no editing action has been taken; "Undo" unwinds the most recent action.</summary>
    public bool CanUndo => _undoStack.Count > 0;

    /// <summary>
    /// Footer progress bar value: 0.05 floor, then +0.30 per complete GCP, and 1 once three are complete.
    /// </summary>
    public double ProgressFraction
    {
        get
        {
            int completeCount = CompleteCount;

            // The bar starts at 0.05, then reads 0.35 at one complete GCP, 0.65 at two, and jumps
            // to 1.0 at three or more.
            return completeCount < 3 ? 0.05 + (completeCount * 0.30) : 1.0;
        }
    }

    /// <summary>
    /// The footer's primary button doubles as "Done" while collecting GCPs and "Import georeferenced GIS
    /// file" once <see cref="CanImport"/> holds.
    /// </summary>
    public string PrimaryButtonText => CanImport
        ? StringResources.GcpImportGeoreferenced
        : string.Format(StringResources.GcpFinishNeedsPointsFormat, 3 - CompleteCount);

    /// <summary>
    /// Footer chip text: point number, step number and step/method name, or "Review & refine" on the
    /// review page and while no point is active.
    /// </summary>
    public string FooterStatusText
    {
        get
        {
            GcpItemViewModel? gcp = ActiveGcp;

            if(CurrentStep == GeoreferenceStep.Review || gcp is null)
            {
                return StringResources.GcpFooterChipReview;
            }

            int stepNumber = CurrentStep == GeoreferenceStep.SetMapPosition ? 2 : 1;
            string stepName = CurrentStep switch
            {
                GeoreferenceStep.SetMapPosition => CurrentMethod?.GetDisplayName() ?? StringResources.GcpMethodChoose,
                _ => StringResources.GcpStepPickImage
            };

            // The point number is shown one-based; Index itself is zero-based.
            return string.Format(StringResources.GcpFooterChipFormat, gcp.Index + 1, stepNumber, stepName);
        }
    }

    /// <summary>Footer hint under the chip, depending on the current step.</summary>
    public string FooterHint => CurrentStep switch
    {
        GeoreferenceStep.Review => StringResources.GcpHintReview,
        GeoreferenceStep.SetMapPosition when ActiveGcp?.Index > 0 && !IsMethodPickerVisible
            => string.Format(StringResources.GcpHintMethodRememberedFormat, ActiveGcp!.Index),
        _ => StringResources.GcpHintMinimum
    };

    /// <summary>Reverts the most recent add, move, or removal; see <see cref="UndoAction"/>.</summary>
    public RelayCommand UndoCommand => field ??= new RelayCommand(Undo, () => CanUndo);

    /// <summary>Closes without saving, leaving any existing georeferencing untouched (US 3.7).</summary>
    public AsyncRelayCommand CancelCommand => field ??= new AsyncRelayCommand(CancelAsync);

    /// <summary>Closes and hands the fitted transform and GCPs back to the caller (US 3.7).</summary>
    public AsyncRelayCommand ImportCommand => field ??= new AsyncRelayCommand(ImportAsync, () => CanImport);

    /// <summary>
    /// Goes to the review page (US 3.4 / US 3.8); available once <see cref="CanReview"/> holds.
    /// </summary>
    public RelayCommand EnterReviewCommand => field ??= new RelayCommand(EnterReview, () => CanReview);

    /// <summary>Starts a further GCP from the review page, after a point has been completed (US 3.7).</summary>
    public RelayCommand AddAnotherGcpCommand => field ??= new RelayCommand(AddAnotherGcp, () => CurrentStep == GeoreferenceStep.Review);

    /// <summary>
    /// Opens the method grid on the current map-position step (US 3.9, "Change method"); unavailable off that step.
    /// </summary>
    public RelayCommand ChangeMethodCommand => field ??= new RelayCommand(
        () => IsMethodPickerVisible = true,
        () => CurrentStep == GeoreferenceStep.SetMapPosition);

    /// <summary>
    /// Removes a GCP (US 3.4) from the collection, reporting undoable via <see cref="UndoCommand"/> and
    /// refitting the transform via <see cref="RecalculateTransform"/>.
    /// </summary>
    public RelayCommand<GcpItemViewModel?> RemoveGcpCommand => field ??= new RelayCommand<GcpItemViewModel?>(RemoveGcp);

    /// <summary>
    /// Re-places a complete GCP's map position from the review page (US 3.8), per
    /// <see cref="EditGcpMapPosition"/>: the chosen method shows with its current values pre-filled, and
    /// review returns afterward. Use <see cref="EditGcp"/> to re-pick the image point.
    /// </summary>
    public RelayCommand<GcpItemViewModel?> EditGcpCommand => field ??= new RelayCommand<GcpItemViewModel?>(EditGcpMapPosition);

    /// <inheritdoc />
    public override Task OnAppearing(GeoreferenceImageMessage message)
    {
        // ViewModelBase disposes itself when deactivated, and the presenter only creates a new instance
        // when the View is missing, so a child view model like CoordinateEntryViewModel cannot be
        // created once in the constructor and reused across reopens — dispose any prior instance and
        // recreate it against the current message before the base call re-activates the View.
        CoordinateEntry?.Dispose();
        GpsCapture?.Dispose();
        RecordPicker?.Dispose();

        CoordinateEntryContext entryContext = new(_settings, _projectStorage, message.SourceMap.GeoLocator, _spatialReferenceDirectory, _loggerFactory);

        CoordinateEntry = new CoordinateEntryViewModel((latitude, longitude) => PlaceMapPoint(latitude, longitude), entryContext, _settings);
        // Initialisation runs without being awaited; failures are logged rather than surfaced.
        CoordinateEntry.InitializeAsync().SafeFireAndForget(Logger);

        GpsCapture = new GpsCaptureViewModel(message.SourceMap.GeoLocator, PlaceGpsPosition);

        RecordPicker = new RecordPickerViewModel(_storage, PlaceRecordPosition, Logger);

        OnPropertyChanged(nameof(CoordinateEntry));
        OnPropertyChanged(nameof(GpsCapture));
        OnPropertyChanged(nameof(RecordPicker));

        Seed(message);

        return base.OnAppearing(message);
    }

    /// <inheritdoc />
    public override Task OnDisappeared(GeoreferenceImageMessage message)
    {
        // The children are disposed here as well as before recreation, so GPS capture and record
        // lookups do not outlive the screen.
        CoordinateEntry?.Dispose();
        GpsCapture?.Dispose();
        RecordPicker?.Dispose();

        return base.OnDisappeared(message);
    }

    /// <summary>
    /// Places/overwrites the <see cref="ActiveGcp"/>'s image point, reported by the view as a tap or drag
    /// on the image (US 3.2/3.4). Does nothing off the image step or without an active point. On an
    /// existing complete GCP (US 3.8), moves on to its map position afterwards.
    /// </summary>
    public void PlaceImagePoint(double pixelX, double pixelY)
    {
        if(CurrentStep != GeoreferenceStep.PickImagePoint || ActiveGcp is not { } target)
        {
            return;
        }

        // Re-picking the image point of a point that already has a map point records a move, not a
        // placement, so undo restores the old pixel rather than clearing it. The flow then goes to
        // that point's map step instead of appending a new GCP.
        if(IsEditingImagePosition)
        {
            // The old pixel values are captured before SetImagePoint overwrites them.
            // IsEditingImagePosition does not itself guarantee an image point, so the non-null
            // read relies on edited points being complete.
            _undoStack.Push(new ImagePointMoved(target, target.PixelX!.Value, target.PixelY!.Value));
            target.SetImagePoint(pixelX, pixelY);
            RecalculateTransform();

            CurrentStep = GeoreferenceStep.SetMapPosition;
            // Prefer the method this GCP was placed with, then the method in use, then the
            // last-used one. If none is known, the picker opens.
            CurrentMethod = target.Method ?? CurrentMethod ?? LastUsedMethod;
            IsMethodPickerVisible = CurrentMethod == null;

            NotifyGcpsChanged();

            return;
        }

        target.SetImagePoint(pixelX, pixelY);

        _undoStack.Push(new ImagePointPlaced(target));

        AdvanceToMapStep(target);

        NotifyGcpsChanged();
    }

    /// <summary>
    /// Converts a WGS84 point into the current data set's projection via
    /// <see cref="IMapCoordinateProjector.FromWgs84"/>.
    /// </summary>
    public Point2D ToProjectPoint(Point2D wgs84Point) => _mapCoordinateProjector.FromWgs84(wgs84Point);

    /// <summary>
    /// Places/overwrites the <see cref="ActiveGcp"/>'s map location, reported by the view as a completed
    /// method step (US 3.3). After a new GCP is completed, one fresh GCP is appended and made active, so the
    /// collection always ends in a single in-progress point while the surveyor works the map. For a GCP
    /// that already had a map point, the edit returns to where it began (see <see cref="EditGcpMapPosition"/>).
    /// </summary>
    public void PlaceMapPoint(double latitude, double longitude, string? sourceRecordId = null, string? sourceRecordName = null)
    {
        // Map positions are ignored while the method picker is open or before the active point has
        // an image point, so a stray callback, such as a late GPS fix, cannot complete a half-made
        // point.
        if(CurrentStep != GeoreferenceStep.SetMapPosition || IsMethodPickerVisible || ActiveGcp is not { } target || !target.HasImagePoint)
        {
            return;
        }

        // A point that already had a map point is an edit. It is recorded as a move, it does not
        // append a new GCP, and the flow returns to where the edit began through
        // ReturnFromGcpEdit.
        if(target.HasMapPoint)
        {
            _undoStack.Push(new MapPointMoved(target, target.Latitude!.Value, target.Longitude!.Value));
            target.SetMapPoint(latitude, longitude, CurrentMethod, sourceRecordId, sourceRecordName);

            LastUsedMethod = CurrentMethod;
            CoordinateEntry?.Clear();
            RecalculateTransform();

            ReturnFromGcpEdit();
            NotifyGcpsChanged();

            return;
        }

        target.SetMapPoint(latitude, longitude, CurrentMethod, sourceRecordId, sourceRecordName);

        LastUsedMethod = CurrentMethod;
        CoordinateEntry?.Clear();

        // The new GCP is appended before the undo entry is pushed, so the entry can carry it. Undo
        // then removes it again if it is still untouched.
        GcpItemViewModel appended = StartNewGcp();

        _undoStack.Push(new MapPointPlaced(target, appended));

        RecalculateTransform();
        NotifyGcpsChanged();
    }

    /// <summary>
    /// Moves a GCP's image point to a new location (US 3.4 drag/nudge), undoable via
    /// <see cref="UndoCommand"/>, and refits the transform.
    /// </summary>
    public void MoveImagePoint(GcpItemViewModel gcp, double pixelX, double pixelY)
    {
        if(!gcp.HasImagePoint)
        {
            return;
        }

        _undoStack.Push(new ImagePointMoved(gcp, gcp.PixelX!.Value, gcp.PixelY!.Value));
        gcp.SetImagePoint(pixelX, pixelY);

        RecalculateTransform();
        NotifyGcpsChanged();
    }

    /// <summary>
    /// Moves a GCP's map location to a new geographic position (US 3.4 drag), undoable via
    /// <see cref="UndoCommand"/>, and refits the transform.
    /// </summary>
    public void MoveMapPoint(GcpItemViewModel gcp, double latitude, double longitude)
    {
        if(!gcp.HasMapPoint)
        {
            return;
        }

        _undoStack.Push(new MapPointMoved(gcp, gcp.Latitude!.Value, gcp.Longitude!.Value));
        gcp.SetMapPoint(latitude, longitude, gcp.Method, gcp.SourceRecordId, gcp.SourceRecordName);

        RecalculateTransform();
        NotifyGcpsChanged();
    }

    /// <summary>
    /// Chooses the map-position input method for the current map-step (US 3.9), setting
    /// <see cref="CurrentMethod"/> and <see cref="LastUsedMethod"/> and dismissing the picker.
    /// </summary>
    public void SelectMethod(GcpInputMethod method)
    {
        if(CurrentStep != GeoreferenceStep.SetMapPosition)
        {
            return;
        }

        CurrentMethod = method;
        LastUsedMethod = method;
        IsMethodPickerVisible = false;
    }

    /// <summary>
    /// Dismisses the method list without changing the chosen method (US 3.9); the picker stays open
    /// while no method has been chosen yet.
    /// </summary>
    public void CancelCurrentPick()
    {
        if(IsMethodPickerVisible && CurrentMethod != null)
        {
            IsMethodPickerVisible = false;
        }
    }

    /// <summary>Starts a further GCP from the review page after a point has been completed (US 3.7).</summary>
    public void AddAnotherGcp()
    {
        if(CurrentStep != GeoreferenceStep.Review)
        {
            return;
        }

        StartNewGcp();
        NotifyGcpsChanged();
    }

    /// <summary>
    /// Re-places a complete GCP's map position from the review page (US 3.8): the GCP's own method (or the
    /// current/last-used one) is shown, and the flow returns to where it began afterward. Does nothing
    /// without a complete point. Use <see cref="EditGcp"/> to re-pick the image point itself.
    /// </summary>
    public void EditGcpMapPosition(GcpItemViewModel? gcp)
    {
        if(gcp is not { IsComplete: true } target)
        {
            return;
        }

        // A nested edit keeps the step it first came from, so after chained edits the flow still
        // returns to the original place, usually Review.
        if(!IsEditingMapPosition)
        {
            _editReturnStep = CurrentStep;
        }

        ActiveGcp = target;
        CurrentStep = GeoreferenceStep.SetMapPosition;
        CurrentMethod = target.Method ?? CurrentMethod ?? LastUsedMethod;
        IsMethodPickerVisible = CurrentMethod == null;

        NotifyGcpsChanged();
    }

    /// <summary>Re-points an existing complete GCP on the image step from the review page (US 3.8/3.9), in place.</summary>
    public void EditGcp(GcpItemViewModel? gcp)
    {
        if(gcp is not { IsComplete: true } target)
        {
            return;
        }

        // This is the same rule for image edits: the return step is only captured when no edit is
        // already in progress.
        if(!IsEditingImagePosition && !IsEditingMapPosition)
        {
            _editReturnStep = CurrentStep;
        }

        ActiveGcp = target;
        CurrentStep = GeoreferenceStep.PickImagePoint;
        IsMethodPickerVisible = false;

        NotifyGcpsChanged();
    }

    /// <summary>
    /// Whether the active GCP already has a map point while on the map step — re-placing its location via
    /// <see cref="GeoreferenceStep.SetMapPosition"/> from the review page (US 3.8), pre-filling the chosen method.
    /// </summary>
    public bool IsEditingMapPosition => CurrentStep == GeoreferenceStep.SetMapPosition && ActiveGcp?.HasMapPoint == true;

    /// <summary>
    /// Whether the active GCP already has a map point while on the image step — re-pointing its image location
    /// from the review page (US 3.8/3.9), in which case a new map position follows rather than starting another GCP.
    /// </summary>
    public bool IsEditingImagePosition => CurrentStep == GeoreferenceStep.PickImagePoint && ActiveGcp?.HasMapPoint == true;

    /// <summary>
    /// Returns from a map edit to the review page when it began there; otherwise moves on to the next
    /// incomplete GCP or a fresh point.
    /// </summary>
    private void ReturnFromGcpEdit()
    {
        IsMethodPickerVisible = false;

        if(_editReturnStep == GeoreferenceStep.Review)
        {
            ActiveGcp = null;
            CurrentStep = GeoreferenceStep.Review;
        }
        else
        {
            EnsureActiveGcp();
        }
    }

    /// <summary>Removes a GCP, reporting the removal undoable and refitting the transform (US 3.4).</summary>
    private void RemoveGcp(GcpItemViewModel? gcp)
    {
        if(gcp == null)
        {
            return;
        }

        int index = Gcps.IndexOf(gcp);

        if(index < 0)
        {
            return;
        }

        // The active point and step are captured before removal, so undo can put the flow back
        // exactly as it was.
        _undoStack.Push(new GcpRemoved(gcp, index, ActiveGcp, CurrentStep));

        Gcps.RemoveAt(index);
        ReindexGcps();

        // Removing the active point would leave the flow with nothing to work on. EnsureActiveGcp
        // picks the first incomplete GCP or starts a fresh one, except on Review.
        if(ActiveGcp == gcp)
        {
            EnsureActiveGcp();
        }

        RecalculateTransform();

        NotifyGcpsChanged();
    }

    /// <summary>
    /// Reverts the most recent editing action and refits the transform.
    /// </summary>
    private void Undo()
    {
        if(_undoStack.Count == 0)
        {
            return;
        }

        UndoAction action = _undoStack.Pop();

        switch(action)
        {
            case ImagePointPlaced(var gcp):
                gcp.ClearImagePoint();
                ActiveGcp = gcp;
                CurrentStep = GeoreferenceStep.PickImagePoint;
                IsMethodPickerVisible = false;
                break;
            case MapPointPlaced(var gcp, var appendedGcp):
                // The appended GCP is only removed if the surveyor has not started it. Once it has
                // an image or map point, it stays, and only the prior GCP's map point is cleared.
                if(appendedGcp is not null && !appendedGcp.HasImagePoint && !appendedGcp.HasMapPoint)
                {
                    Gcps.Remove(appendedGcp);
                }

                gcp.ClearMapPoint();
                ActiveGcp = gcp;
                AdvanceToMapStep(gcp);
                break;
            case ImagePointMoved(var gcp, var oldPixelX, var oldPixelY):
                gcp.SetImagePoint(oldPixelX, oldPixelY);
                break;
            case MapPointMoved(var gcp, var oldLatitude, var oldLongitude):
                gcp.SetMapPoint(oldLatitude, oldLongitude, gcp.Method, gcp.SourceRecordId, gcp.SourceRecordName);
                break;
            case GcpRemoved(var gcp, var index, var previousActiveGcp, var previousStep):
                // The point is reinserted at its old index, clamped to the current count, in case
                // later changes left fewer items than when it was removed. ReindexGcps then
                // renumbers all points.
                Gcps.Insert(Math.Min(index, Gcps.Count), gcp);
                ReindexGcps();
                ActiveGcp = previousActiveGcp;
                CurrentStep = previousStep;
                break;
        }

        // Every undo refits, because any kind of action can change which GCPs are complete or
        // where they sit.
        RecalculateTransform();

        NotifyGcpsChanged();
    }

    /// <summary>
    /// Goes to the review page, first dropping a not-yet-started trailing GCP (never got an image or map
    /// point) if it's the active point, so it doesn't show as an empty row.
    /// </summary>
    private void EnterReview()
    {
        GcpItemViewModel? leftoverGcp = ActiveGcp;

        // Only an untouched trailing point is dropped. A half-made one, with an image point only,
        // stays in the list so its work is not lost.
        if(leftoverGcp is not null && !leftoverGcp.HasImagePoint && !leftoverGcp.HasMapPoint)
        {
            Gcps.Remove(leftoverGcp);
            ActiveGcp = null;
        }

        CurrentStep = GeoreferenceStep.Review;
        IsMethodPickerVisible = false;

        NotifyGcpsChanged();
    }

    /// <summary>Closes the screen and hands the fitted transform and GCPs back to the caller (US 3.7).</summary>
    private async Task ImportAsync()
    {
        // This re-checks the command's condition at run time. The transform is taken into a local
        // so the value handed back is the one that was checked.
        if(!CanImport || Transform is not { } transform)
        {
            return;
        }

        Message.ResultTransform = transform;
        // Only complete GCPs are handed back; any in-progress point is left out.
        Message.ResultGcps = [.. Gcps.Where(g => g.IsComplete).Select(g => g.ToGroundControlPoint())];
        Message.WasSuccessful = true;

        await Message.Hide().ConfigureAwait(false);
    }

    /// <summary>Closes the screen without handing anything back, leaving existing georeferencing untouched (US 3.7).</summary>
    private async Task CancelAsync()
    {
        Message.WasSuccessful = false;

        await Message.Hide().ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the collection with <paramref name="message"/>'s pre-seeded GCPs (US 3.4); when it carries
    /// at least the 3 needed for the transform, lands on the review page with the transform already ready
    /// rather than starting an empty first point; otherwise seeds one blank point to begin the flow.
    /// </summary>
    private void Seed(GeoreferenceImageMessage message)
    {
        Gcps.Clear();
        // Undo history is per opening; actions from an earlier visit must not unwind against the
        // reseeded points.
        _undoStack.Clear();

        IReadOnlyList<GroundControlPoint>? seedGcps = message.SeedGcps;

        // Three or more seeded points open on Review with the fit ready. Fewer are discarded, and
        // a blank first point starts the flow. Seeded points carry no method or source record.
        if(seedGcps is { Count: >= 3 })
        {
            foreach(GroundControlPoint seed in seedGcps)
            {
                // The index passed in is the GCP's position, which keeps Index equal to its place
                // in Gcps.
                GcpItemViewModel gcp = new(Gcps.Count);

                gcp.SetImagePoint(seed.PixelX, seed.PixelY);
                gcp.SetMapPoint(seed.Latitude, seed.Longitude, null, null, null);

                Gcps.Add(gcp);
            }

            RecalculateTransform();

            CurrentStep = GeoreferenceStep.Review;
        }
        else
        {
            StartNewGcp();
        }

        NotifyGcpsChanged();
    }

    private GcpItemViewModel StartNewGcp()
    {
        // A new GCP always goes to the end of the list, and its index is the current count,
        // keeping Index contiguous.
        GcpItemViewModel gcp = new(Gcps.Count);

        Gcps.Add(gcp);

        ActiveGcp = gcp;
        CurrentStep = GeoreferenceStep.PickImagePoint;
        IsMethodPickerVisible = false;

        return gcp;
    }

    private void AdvanceToMapStep(GcpItemViewModel gcp)
    {
        CurrentStep = GeoreferenceStep.SetMapPosition;

        // The method picker only opens when no method has ever been chosen. Otherwise the current
        // method is kept, or else the last-used method is reused.
        if(CurrentMethod == null && LastUsedMethod == null)
        {
            IsMethodPickerVisible = true;
        }
        else
        {
            CurrentMethod ??= LastUsedMethod;
            IsMethodPickerVisible = false;
        }
    }

    /// <summary>
    /// Ensures there's a point to work on: the first incomplete GCP (on its map step if it already has an
    /// image point), else a fresh GCP, or none while on the review page.
    /// </summary>
    private void EnsureActiveGcp()
    {
        // Earlier incomplete points are resumed before a new one is added. A point with only an
        // image point resumes on its map step.
        GcpItemViewModel? partial = Gcps.FirstOrDefault(g => !g.IsComplete);

        if(partial != null)
        {
            ActiveGcp = partial;
            CurrentStep = partial.HasImagePoint ? GeoreferenceStep.SetMapPosition : GeoreferenceStep.PickImagePoint;

            return;
        }

        // On Review no new point is started automatically; the surveyor uses "Add another"
        // instead.
        if(CurrentStep != GeoreferenceStep.Review)
        {
            StartNewGcp();
        }
        else
        {
            ActiveGcp = null;
        }
    }

    private void ReindexGcps()
    {
        for(int i = 0; i < Gcps.Count; i++)
        {
            Gcps[i].Index = i;
        }
    }

    /// <summary>
    /// Recalculates <see cref="Transform"/> and the RMSE estimate from every complete GCP, per
    /// US 3.4. The accuracy numbers are shown to the surveyor only after reaching review.
    /// </summary>
    private void RecalculateTransform()
    {
        List<GcpItemViewModel> complete = [.. Gcps.Where(g => g.IsComplete)];
        List<GroundControlPoint> controlPoints = [.. complete.Select(g => g.ToGroundControlPoint())];

        // With no fittable set, for example fewer than three complete GCPs, the transform and
        // every residual are cleared. Stale values from an earlier fit must not remain on screen.
        if(!AffineTransformCalculator.CanCalculateTransform(controlPoints))
        {
            Transform = null;
            ClearResiduals();

            return;
        }

        try
        {
            AffineTransformParameters transform = AffineTransformCalculator.Calculate(controlPoints);
            Transform = transform;

            // With just the minimum 3 GCPs the fit passes through every point exactly, so its 0.0
            // residuals say nothing about quality; redundancy only starts with a fourth GCP.
            if(complete.Count <= 3)
            {
                ClearResiduals();

                return;
            }

            RmsePixels = AffineTransformCalculator.CalculatePixelRmsError(transform, controlPoints);

            // Mean latitude of the complete GCPs, in radians, sets how much a degree of longitude
            // shrinks at this image's location; this assumes the transform outputs latitude and
            // longitude in degrees, as Transform.Transform returns them.
            double meanLatitudeRadians = complete.Average(g => g.Latitude!.Value) * Math.PI / 180.0;
            // Ground size of one pixel step in X: the longitude part (B) is scaled by
            // cos(latitude) before being combined with the latitude part (E), then degrees become
            // meters. For example, B = 0.00001, E = 0 at 60° latitude gives 0.00001 × 0.5 × 111320
            // ≈ 0.56 m per pixel.
            double metersPerPixelX = Math.Sqrt(Math.Pow(transform.B * Math.Cos(meanLatitudeRadians), 2) + Math.Pow(transform.E, 2)) * MetersPerDegreeLatitude;
            double metersPerPixelY = Math.Sqrt(Math.Pow(transform.C * Math.Cos(meanLatitudeRadians), 2) + Math.Pow(transform.F, 2)) * MetersPerDegreeLatitude;

            // The meter RMSE is the pixel RMSE times the average of the X and Y pixel sizes. For
            // example, 2 px with pixel sizes of 0.5 m and 0.7 m gives 2 × 0.6 = 1.2 m. This is an
            // estimate and ignores rotation-specific anisotropy beyond that average.
            RmseMeters = RmsePixels * (metersPerPixelX + metersPerPixelY) / 2.0;

            // With four GCPs an RMSE is shown, but per-point residuals and the worst point stay
            // cleared until PointResidualMinimumGcpCount (5) is reached.
            if(complete.Count < PointResidualMinimumGcpCount)
            {
                ClearPointResiduals();

                return;
            }

            UpdatePointResiduals(transform, complete, controlPoints);
        }
        catch(InvalidOperationException ex)
        {
            Logger.LogWarning(ex, "Could not fit affine transform from current GCPs");

            Transform = null;
            ClearResiduals();
        }
    }

    /// <summary>
    /// Assigns each complete GCP its own residual (US 3.4). When <see cref="GcpOutlierFinder.FindOutlier"/>
    /// names a single outlier whose residual exceeds the good band, residuals are taken against the fit
    /// without it and <see cref="WorstGcp"/> names it; otherwise no single GCP stands out.
    /// </summary>
    private void UpdatePointResiduals(AffineTransformParameters transform, List<GcpItemViewModel> complete, List<GroundControlPoint> controlPoints)
    {
        List<double> residuals = PixelResiduals(transform, controlPoints);
        int? worstIndex = GcpOutlierFinder.FindOutlier(controlPoints, residuals);
        GcpItemViewModel? worst = null;

        // An outlier is only named when its own residual is past the good band (3 px). For
        // example, a worst point at 2.8 px leaves WorstGcp null even if FindOutlier picked it.
        if(worstIndex is int index && residuals[index] > GoodResidualPixels)
        {
            // Refit without the suspect point, then measure every point, including the suspect,
            // against that reduced fit. The outlier is then no longer pulling the fit toward
            // itself, so its large residual is not diluted.
            List<GroundControlPoint> reducedSet = [.. controlPoints.Where((_, i) => i != index)];

            // If the reduced set cannot be fitted, the residuals from the full fit stand and no
            // worst point is named.
            if(AffineTransformCalculator.CanCalculateTransform(reducedSet))
            {
                residuals = PixelResiduals(AffineTransformCalculator.Calculate(reducedSet), controlPoints);
                worst = complete[index];
            }
        }

        for(int i = 0; i < complete.Count; i++)
        {
            // The complete list and controlPoints share an order, because both come from the same
            // Where(IsComplete) pass in RecalculateTransform. The residual at index i belongs to
            // complete[i].
            complete[i].SetResidual(residuals[i], ResidualStateFor(residuals[i]));
        }

        WorstGcp = worst;
    }

    /// <summary>
    /// The residuals keep the order of controlPoints, one per point.
    /// </summary>
    private static List<double> PixelResiduals(AffineTransformParameters transform, List<GroundControlPoint> controlPoints)
        => [.. controlPoints.Select(p => AffineTransformCalculator.CalculatePixelResidual(transform, p))];

    private void ClearResiduals()
    {
        RmsePixels = null;
        RmseMeters = null;

        ClearPointResiduals();
    }

    private void ClearPointResiduals()
    {
        WorstGcp = null;

        // Residuals are cleared on every GCP, not only the complete ones, so a point that stopped
        // being complete does not keep an old value.
        foreach(GcpItemViewModel gcp in Gcps)
        {
            gcp.ClearResidual();
        }
    }

    private static GcpResidualState ResidualStateFor(double residualPixels) => residualPixels switch
    {
        <= GoodResidualPixels => GcpResidualState.Good,
        <= WarningResidualPixels => GcpResidualState.Warning,
        _ => GcpResidualState.Bad
    };

    /// <summary>Whether <paramref name="method"/> is the chosen method on the map step with the picker closed.</summary>
    private bool IsMethodActive(GcpInputMethod method) => CurrentStep == GeoreferenceStep.SetMapPosition
        && !IsMethodPickerVisible
        && CurrentMethod == method;

    /// <summary>
    /// A confirmed "Use GPS" fix places that GCP's map point exactly like a typed coordinate or a tap, per US 3.9.
    /// </summary>
    private void PlaceGpsPosition(GnssPosition position) => PlaceMapPoint(position.Latitude, position.Longitude);

    /// <summary>
    /// A confirmed "Pick a record" selection places that GCP's map point at the given position
    /// and stamps which record it came from, per US 3.9.
    /// </summary>
    private void PlaceRecordPosition(double latitude, double longitude, Record record) => PlaceMapPoint(latitude, longitude, record.Id, record.Name);

    private void NotifyFlowStateChanged()
    {
        OnPropertyChanged(nameof(IsMethodRailVisible));
        OnPropertyChanged(nameof(IsImageStep));
        OnPropertyChanged(nameof(IsMapStep));
        OnPropertyChanged(nameof(IsReviewStep));
        OnPropertyChanged(nameof(IsFitQualityVisible));
        OnPropertyChanged(nameof(IsImageStepDone));
        OnPropertyChanged(nameof(IsMapStepDone));
        OnPropertyChanged(nameof(IsMapPlaceholderVisible));
        OnPropertyChanged(nameof(FooterStatusText));
        OnPropertyChanged(nameof(FooterHint));
        AddAnotherGcpCommand.NotifyCanExecuteChanged();

        OnPropertyChanged(nameof(IsCoordinateEntryVisible));
        OnPropertyChanged(nameof(IsGpsCardVisible));
        OnPropertyChanged(nameof(IsRecordPickerVisible));
        OnPropertyChanged(nameof(IsPickOnMapActive));
        OnPropertyChanged(nameof(PredictedMapPosition));
        ChangeMethodCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// This raises every property derived from the GCP list and then the step-derived ones, because
    /// most actions change both.
    /// </summary>
    private void NotifyGcpsChanged()
    {
        OnPropertyChanged(nameof(CompleteCount));
        OnPropertyChanged(nameof(CanReview));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(ProgressFraction));
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(PredictedMapPosition));
        UndoCommand.NotifyCanExecuteChanged();
        ImportCommand.NotifyCanExecuteChanged();
        EnterReviewCommand.NotifyCanExecuteChanged();

        NotifyFlowStateChanged();
    }

    /// <summary>A map tap places the current GCP's map point per <see cref="PlaceMapPoint"/>.</summary>
    private void OnMapTapped(double latitude, double longitude)
    {
        PlaceMapPoint(latitude, longitude);
    }

    private abstract record UndoAction;

    /// <summary>An added image point on a new GCP.</summary>
    private sealed record ImagePointPlaced(GcpItemViewModel Gcp) : UndoAction;

    /// <summary>
    /// A map point added (e.g. from a typed coordinate); carries the freshly-appended GCP too, so undo can
    /// remove it and revert to the prior GCP's map step.
    /// </summary>
    private sealed record MapPointPlaced(GcpItemViewModel Gcp, GcpItemViewModel? AppendedGcp) : UndoAction;

    /// <summary>A GCP's image point moved/nudged (US 3.4).</summary>
    private sealed record ImagePointMoved(GcpItemViewModel Gcp, double OldPixelX, double OldPixelY) : UndoAction;

    /// <summary>A GCP's map point moved (US 3.4).</summary>
    private sealed record MapPointMoved(GcpItemViewModel Gcp, double OldLatitude, double OldLongitude) : UndoAction;

    /// <summary>A GCP removed at <see cref="Index"/> (US 3.4), restored there on undo.</summary>
    private sealed record GcpRemoved(GcpItemViewModel Gcp, int Index, GcpItemViewModel? PreviousActiveGcp, GeoreferenceStep PreviousStep) : UndoAction;
}
