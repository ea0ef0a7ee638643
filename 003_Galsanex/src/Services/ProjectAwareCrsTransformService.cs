/*
 * Wraps a spatial-reference service and keeps its CRS aligned with the active project. The public
 * constructor builds an inner SpatialReferenceServices from the directory and a wrapped logger,
 * then hands it to the private constructor, which stores it as the decoratee. Next it subscribes
 * to storage initialization and, if a project with an SRID is already open, starts an update
 * immediately. Later updates run from the event handler. Every ISpatialReferenceServices member
 * simply forwards to the decoratee.
 */
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.IO;
using Galsanex.ViewModel.Map; using Galsanex; using Galsanex.Services;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;

namespace Galsanex.Services;

/// <summary>
/// <see cref="ISpatialReferenceServices"/> decorator that keeps the wrapped service's CRS state in sync with
/// the active <see cref="IProjectManager"/>: it updates the CRS when a project storage is already active at
/// construction time and on <see cref="IProjectManager.ActiveStorageInitialized"/> via
/// <see cref="SpatialReferenceServicesExtensions.UpdateTargetCrsToMatchProject"/> (or the source-side one).
/// </summary>
[Decorator(typeof(ISpatialReferenceServices))]
public sealed class ProjectAwareCrsTransformService : ISpatialReferenceServices, IDisposable
{
    private readonly IProjectManager _projectManager;
    private readonly ILogger _logger;
    /// <summary>
    /// Set only through SetDecoratee and never null afterwards.
    /// </summary>
    private ISpatialReferenceServices _decoratee;

    /// <summary>
    /// Passed to UpdateCrs to decide whether the project's CRS
    /// is used as the target. Defaults to <see langword="true"/>.
    /// </summary>
    public bool MatchProjectCrsAsTarget { get; set; } = true;

    /// <summary>
    /// Reads and writes go straight to the decoratee, so callers change the inner service's state.
    /// </summary>
    public bool PreserveHeightsOnDatumShift { get => _decoratee.PreserveHeightsOnDatumShift; set => _decoratee.PreserveHeightsOnDatumShift = value; }

    /// <summary>
    /// The chained constructor runs first, so _decoratee exists before the event can fire or
    /// UpdateCrs can run.
    /// </summary>
    public ProjectAwareCrsTransformService(IProjectManager projectManager, ISpatialReferenceDirectory directory, ILogger logger, bool matchProjectCrsAsTarget = true)
        : this(new SpatialReferenceServices(directory, new MicrosoftLoggerAdapter(logger)))
    {
        _projectManager = projectManager;
        _logger = logger;
        // Dispose removes this subscription.
        _projectManager.ActiveStorageInitialized += OnActiveStorageInitialized;
        // Set before the initial UpdateCrs below, so the first update already uses the constructor
        // argument.
        MatchProjectCrsAsTarget = matchProjectCrsAsTarget;

        // With no active storage, or a null ProjectSrid, nothing happens until
        // ActiveStorageInitialized is raised.
        if (_projectManager.ActiveStorage?.ProjectSrid != null)
        {
            // Not awaited, so the constructor can return before the CRS is updated; failures go to
            // SafeFireAndForget with the logger instead of propagating.
            UpdateCrs().SafeFireAndForget(_logger);
        }
    }

    public void Dispose()
    {
        _projectManager.ActiveStorageInitialized -= OnActiveStorageInitialized;
    }

    private async void OnActiveStorageInitialized(object sender, LocalStorageInfoEventArgs e)
    {
        // The update runs inside the event args' HandleAsync rather than directly in this async
        // void handler.
        await e.HandleAsync(async () =>
        {
            await UpdateCrs();
        });
    }

    private async Task UpdateCrs()
    {
        // MatchProjectCrsAsTarget is read on each call, so changing it affects later updates only.
        await (MatchProjectCrsAsTarget
            ? _decoratee.UpdateTargetCrsToMatchProject(_projectManager.ActiveStorage)
            : _decoratee.UpdateSourceCrsToMatchProject(_projectManager.ActiveStorage));
    }

    private ProjectAwareCrsTransformService(ISpatialReferenceServices decoratee)
    {
        SetDecoratee(decoratee);
    }

    private void SetDecoratee(ISpatialReferenceServices decoratee)
    {
        // A null decoratee throws ArgumentNullException.
        _decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));
    }

    public int? GetStatePlaneSridForLocation(Point2D point2D)
    {
        return _decoratee.GetStatePlaneSridForLocation(point2D);
    }

    public Task<CrsAreaOfUse> GetAreaOfUse(CoordinateSystem crs)
    {
        return _decoratee.GetAreaOfUse(crs);
    }

    /// <summary>
    /// The remaining members pass their arguments through unchanged.
    /// </summary>
    public void Transform<T>(T point) where T : Point2D => _decoratee.Transform(point);

    public Task Transform<T>(int fromSrid, int toSrid, T point) where T : Point2D => _decoratee.Transform(fromSrid, toSrid, point);

    public (double newX, double newY) Transform(double x, double y) => _decoratee.Transform(x, y);

    public (double newX, double newY, double newZ) Transform(double x, double y, double z) => _decoratee.Transform(x, y, z);

    public Task UpdateSourceSrid(int sourceSrid)
    {
        return _decoratee.UpdateSourceSrid(sourceSrid);
    }

    public void UpdateSourceSrid(CoordinateSystem fromSystem)
    {
        _decoratee.UpdateSourceSrid(fromSystem);
    }

    public Task UpdateTargetSrid(int targetSrid)
    {
        return _decoratee.UpdateTargetSrid(targetSrid);
    }

    public void UpdateTargetSrid(CoordinateSystem fromSystem)
    {
        _decoratee.UpdateTargetSrid(fromSystem);
    }

    public ISpatialReferenceDirectory Directory { get => _decoratee.Directory; }
    public int SourceSrid { get => _decoratee.SourceSrid; }
    public CoordinateSystem FromSystem { get => _decoratee.FromSystem; }
    public CoordinateSystem ToSystem { get => _decoratee.ToSystem; }
    public int TargetSrid { get => _decoratee.TargetSrid; }
}
