using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using Galsanex.Data.Geoids;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Model.Validation;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex
{
    /// <summary>
    /// Adjusts vertical datum based on geoid model file.
    /// </summary>
    [Decorator(typeof(IGeolocationManager))]
    public sealed class GeoidHeightOffsettingDecorator : IGeolocationManager, IDisposable
    {
        private readonly IApplication _application;

        private readonly IGeolocationManager _geolocationManager;

        private readonly IProjectManager _projectManager;

        private readonly IGeoidLibrary _geoidLibrary;

        private readonly IAppSettings _appSettings;

        private readonly ILogger _logger;

        private readonly DataChannel<GnssPosition> _positionChangedChannel;

        private IGeoid? _geoid;

        // Transforms heights between reference systems; heights are not
        // preserved across datum shifts.
        private readonly SpatialReferenceServices _heightServices;

        // Largest WGS84 translation, in metres, of a datum that is still
        // treated as modern geocentric.
        private const double ModernDatumMaxTranslation = 5.0;

        // Only log the first conversion failure per source/target pair;
        // receivers stream positions constantly and would otherwise flood the
        // log.
        private (int Source, int Target)? _failedHeightConversion;

        // One-time guard so a position outside the geoid grid shows a single
        // notification instead of one per GPS fix.
        private bool _hasShownOutOfGeoidRangeNotification;

        // Corrections keep running even when one correction fails, so a
        // persistent problem logs its trace once rather than on every fix.
        private bool _hasLoggedCorrectionFailure;

        // The resolved vertical datum and geoid model; the geoid is reloaded
        // only when they change.
        private volatile bool _hasResolvedDatum;

        private volatile VerticalDatum _resolvedDatum;

        private volatile string? _resolvedGeoidModelId;

        // Model names we already tried (and failed) to auto-download, so a
        // model missing on disk is not re-reported on every fix.
        private volatile string? _downloadAttemptedModelName;

        // Same-storage guard for the one-time legacy global-geoid migration.
        private IProjectStorage? _migrationCheckedStorage;

        private readonly IProjectStorage _projectStorage;

        private IGeolocationManager _decoratee;

        public GeoidHeightOffsettingDecorator(
            IGeolocationManager geolocationManager,
            ILogger logger,
            IProjectManager projectManager,
            IGeoidLibrary geoidLibrary,
            IAppSettings appSettings,
            IApplication application,
            ISpatialReferenceDirectory spatialReferenceDirectory)
            : this(geolocationManager)
        {
            _geolocationManager = geolocationManager
                ?? throw new ArgumentNullException(nameof(geolocationManager));

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));

            _geoidLibrary = geoidLibrary ?? throw new ArgumentNullException(nameof(geoidLibrary));

            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));

            _application = application ?? throw new ArgumentNullException(nameof(application));

            _heightServices = new SpatialReferenceServices(
                spatialReferenceDirectory
                    ?? throw new ArgumentNullException(nameof(spatialReferenceDirectory)),
                new MicrosoftLoggerAdapter(logger))
            {
                // Heights must move with datum shifts, since the converted heights are the whole
                // point of the transform.
                PreserveHeightsOnDatumShift = false,
            };

            // Corrections run off the receiver's event thread. One unbounded
            // channel preserves event order (one fix's correction completes
            // before the next starts) while keeping the receiver loop
            // untouched.
            _positionChangedChannel = DataChannel.CreateUnbounded<GnssPosition>(
                HandlePositionChanged);

            _geolocationManager.PositionChanged += WhenPositionChanged;

            // Geoid model follows whichever project is active, so it is
            // read from project settings when storage initializes and when
            // a synchronization changes the settings.
            _projectStorage = ProjectStorageWrapper.Get(projectManager, application);
            _projectStorage.Initialized += WhenProjectInitialized;
            _projectStorage.SyncCompleted += WhenProjectSynchronized;
        }

        /// <summary>
        /// Every public constructor chains here, so the decoratee is set and null-checked before
        /// the other fields.
        /// </summary>
        private GeoidHeightOffsettingDecorator(IGeolocationManager decoratee)
        {
            SetDecoratee(decoratee);
        }

        public void Dispose()
        {
            _geolocationManager.PositionChanged -= WhenPositionChanged;
            _projectStorage.Initialized -= WhenProjectInitialized;
            _projectStorage.SyncCompleted -= WhenProjectSynchronized;
            // The channel is disposed last, after the event unsubscriptions, so no new fixes are
            // queued to it.
            _positionChangedChannel?.Dispose();
        }

        public event EventHandler<GnssPositionReceivedEventArgs>? PositionChanged;

        /// <summary>
        /// Runs once per fix, in arrival order. A fix is always raised, corrected or not.
        /// </summary>
        private async Task HandlePositionChanged(GnssPosition pos, CancellationToken token)
        {
            try
            {
                // Awaited before the correction so a freshly synced
                // vertical setting is applied to this very fix.
                await EnsureGeoidResolvedAsync();
                await UpdatePositionAltitudeAsync(pos);
                // Reset after a success, so a later, different failure is logged again.
                _hasLoggedCorrectionFailure = false;
            }
            catch (Exception e)
            {
                if (!_hasLoggedCorrectionFailure)
                {
                    _hasLoggedCorrectionFailure = true;
                    _logger.LogError(
                        e,
                        "Failed to apply the project geoid; passing positions on without it.");
                }
            }

            // The event keeps firing -- on the transformed position when the
            // correction succeeded, unchanged otherwise -- so a failed geoid
            // load never stops positions from arriving.
            PositionChanged?.Invoke(this, new GnssPositionReceivedEventArgs(pos));
        }

        private async Task EnsureGeoidResolvedAsync()
        {
            IProjectStorage? storage = _projectManager.ActiveStorage;

            // Migration runs before the datum is read, so a datum it writes takes effect for this
            // same fix.
            await MigrateLegacyGlobalGeoidIfNeededAsync(storage);

            // With no active storage, the Legacy datum is assumed. No geoid is loaded and no
            // ellipsoidal re-expression happens.
            VerticalDatum datum = storage?.ProjectVerticalDatum ?? VerticalDatum.Legacy;
            string? modelId = datum == VerticalDatum.GeoidModel
                ? storage?.ProjectGeoidModel?.Id
                : null;

            // Reload happens only when the datum or model id changes, or when the flag was cleared
            // by a download or a settings sync. Without this check, every fix would reload the
            // geoid file.
            if (_hasResolvedDatum && datum == _resolvedDatum && modelId == _resolvedGeoidModelId)
            {
                return;
            }

            // The resolved state is recorded before the load. A failed or missing load is
            // therefore not retried per fix; the download path clears the flag when a retry makes
            // sense.
            _hasResolvedDatum = true;
            _resolvedDatum = datum;
            _resolvedGeoidModelId = modelId;

            if (datum != VerticalDatum.GeoidModel)
            {
                if (_geoid != null)
                {
                    _logger.LogDebug(
                        "Clearing geoid model; project vertical datum is {datum}.",
                        datum);
                }

                _geoid = null;
                // Leaving a geoid datum forgets the download attempt. Switching back later tries
                // the download again.
                _downloadAttemptedModelName = null;
            }
            else
            {
                // For a GeoidModel datum the id is read from the project. It may still be null or
                // empty, which LoadProjectGeoidAsync reports and handles.
                await LoadProjectGeoidAsync(modelId!);
            }
        }

        /// <summary>
        ///     One-time migration of an existing install's global geoid file to
        ///     the project's vertical datum. Runs on the background correction
        ///     loop, once per active storage, and does nothing when there is no
        ///     legacy geoid, no legacy file, or the project's datum was already
        ///     set.
        /// </summary>
        private async Task MigrateLegacyGlobalGeoidIfNeededAsync(IProjectStorage? storage)
        {
            // Reference equality means a different storage instance, such as after switching
            // projects, is checked again. Re-reading the same one is skipped.
            if (storage == null || ReferenceEquals(storage, _migrationCheckedStorage))
            {
                return;
            }

            // Marked as checked before any work. A failed migration is not retried on every fix
            // for the same storage.
            _migrationCheckedStorage = storage;

            string? filePath = _appSettings.GeoidFilePath;
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            try
            {
                string? existingDatum = await storage.GetSetting<string>(
                    "project_vertical_datum");
                if (!string.IsNullOrEmpty(existingDatum))
                {
                    // The project already carries its own datum setting.
                    return;
                }

                if (!System.IO.File.Exists(filePath))
                {
                    _logger.LogDebug(
                        "Legacy global geoid '{Path}' no longer exists; leaving the project on the default vertical datum.",
                        filePath);
                    return;
                }

                // A file that can't be loaded as a geoid yields null and is
                // not migrated.
                IGeoid? geoid = await _geoidLibrary.LoadFromFileAsync(filePath);
                if (geoid == null)
                {
                    return;
                }

                // The file name without its extension becomes the model id stored in the project.
                // Example: the file "g.bin" becomes "g".
                string modelId = System.IO.Path.GetFileNameWithoutExtension(filePath);

                _logger.LogInformation(
                    "Migrating legacy global geoid '{Model}' ({Id}) to the project's vertical datum.",
                    geoid.ModelName,
                    modelId);

                await storage.UpdateProjectVerticalDatumAsync(
                    VerticalDatum.GeoidModel,
                    new GeoidModelReference(modelId, geoid.ModelName));
            }
            catch (Exception e)
            {
                _logger.LogWarning(
                    e,
                    "Failed to migrate the legacy global geoid to the project vertical datum.");
            }
        }

        private async Task LoadProjectGeoidAsync(string? modelName)
        {
            if (string.IsNullOrEmpty(modelName))
            {
                _logger.LogWarning(
                    "Project vertical datum is GeoidModel but no geoid model is configured; no geoid will be applied.");
                _geoid = null;
                return;
            }

            try
            {
                // This project's library entry, whichever file it points at.
                _geoid = await _geoidLibrary.LoadByModelNameAsync(modelName);

                if (_geoid == null)
                {
                    // Not on disk: go fetch it from the online catalog in
                    // the background -- or, if that was already tried and
                    // failed this session, say the corrections are off for
                    // real.
                    if (_downloadAttemptedModelName != modelName)
                    {
                        _downloadAttemptedModelName = modelName;

                        _logger.LogWarning(
                            "Geoid model '{model}' is not installed; attempting to download it in the background.",
                            modelName);

                        // The download is not awaited, so the correction loop keeps passing
                        // positions on while it runs.
                        AutoDownloadGeoidAsync(modelName).SafeFireAndForget(_logger);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Geoid model '{model}' is still unavailable after a download attempt; height offsetting stays disabled.",
                            modelName);
                    }
                }
                else
                {
                    // A successful load resets the attempt marker. If the file later goes missing,
                    // a fresh download is allowed.
                    _downloadAttemptedModelName = null;

                    _logger.LogDebug(
                        "Loaded project geoid '{model}'.",
                        _geoid.ModelName);

                    // Geoid changed; allow the out-of-range notification
                    // to appear once for the new geoid.
                    _hasShownOutOfGeoidRangeNotification = false;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(
                    e,
                    "Failed to load project geoid '{model}'.",
                    modelName);

                // After a load exception the resolved flag stays set. Positions pass through
                // uncorrected until the settings or datum change.
                _geoid = null;
            }
        }

        /// <summary>
        ///     Downloads a geoid model from the online catalog and, on
        ///     success, lets the geoid-resolution pass pick it up for each
        ///     subsequently-corrected position.
        /// </summary>
        /// <remarks>
        ///     No cancellation is passed to the download. Failures surface as
        ///     a toast rather than an exception.
        /// </remarks>
        private async Task AutoDownloadGeoidAsync(string modelName)
        {
            try
            {
                await ToastNotification.Show(
                    string.Format(
                        StringResources.VerticalDatum_DownloadingGeoidFormat,
                        modelName));

                GeoidInfo? installed = await _geoidLibrary.EnsureModelDownloadedAsync(modelName);

                if (installed != null)
                {
                    _logger.LogInformation(
                        "Downloaded project geoid '{model}'; it will be applied to subsequent positions.",
                        modelName);

                    // Re-resolve the geoid on the next corrected position
                    // rather than waiting for a datum setting change.
                    _hasResolvedDatum = false;
                }
                else
                {
                    _logger.LogWarning(
                        "Geoid model '{model}' is not available in the online catalog; height offsetting remains disabled.",
                        modelName);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(
                    e,
                    "Failed to auto-download geoid model '{model}'.",
                    modelName);

                await ToastNotification.ShowWarning(
                    string.Format(
                        StringResources.VerticalDatum_GeoidDownloadFailedFormat,
                        modelName));
            }
        }

        private void WhenProjectInitialized(object? sender, EventArgs e)
        {
            EnsureProjectGeoidDownloadedAsync().SafeFireAndForget(_logger);
        }

        private void WhenProjectSynchronized(object? sender, SyncCompletedEventArgs e)
        {
            // Only a change to the settings table can change the project's
            // vertical datum or geoid model.
            if (!e.TableChanges.ContainsKey("galsanex_setting"))
            {
                return;
            }

            // The project's datum settings may have changed; re-read on the
            // next corrected position.
            _hasResolvedDatum = false;

            // Bind the background work (settings re-read and the possible
            // online download) to the synchronization.
            e.AddHandlingTask(async () => await EnsureProjectGeoidDownloadedAsync(), true);
        }

        /// <summary>
        ///     Ensures the project's geoid model is on disk once settings are
        ///     available. If the configured model is not installed it is
        ///     downloaded from the online catalog.
        /// </summary>
        private async Task EnsureProjectGeoidDownloadedAsync()
        {
            try
            {
                IProjectStorage? storage = _projectManager.ActiveStorage;
                if (storage == null)
                {
                    return;
                }

                string? datumSetting = await storage.GetSetting<string>(
                    "project_vertical_datum");
                // Anything but a parseable GeoidModel setting, including an empty or unknown
                // value, means there is nothing to download.
                if (string.IsNullOrEmpty(datumSetting)
                    || !Enum.TryParse(datumSetting, out VerticalDatum datum)
                    || datum != VerticalDatum.GeoidModel)
                {
                    return;
                }

                GeoidModelReference? modelReference = await storage.GetSetting<GeoidModelReference>(
                    "project_geoid_model_name");
                string? modelName = modelReference?.Id;

                if (string.IsNullOrEmpty(modelName))
                {
                    return;
                }

                GeoidInfo? installedModel = await _geoidLibrary.FindDownloadedByModelNameAsync(modelName);
                if (installedModel != null)
                {
                    return;
                }

                // Recorded before downloading. The correction loop then reports a still-missing
                // model instead of starting a second download for it.
                _downloadAttemptedModelName = modelName;

                await AutoDownloadGeoidAsync(modelName);
            }
            catch (Exception e)
            {
                _logger.LogWarning(
                    e,
                    "Failed to ensure the project geoid model is downloaded.");
            }
        }

        private void WhenPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
        {
            // Only queues the fix. All correction work happens on the channel's consumer, keeping
            // the receiver's event thread free.
            _positionChangedChannel.TryWrite(e.Position);
        }

        private async Task UpdatePositionAltitudeAsync(GnssPosition? positionToUpdate)
        {
            if (positionToUpdate == null)
            {
                return;
            }

            // NaN or exactly zero altitude is taken as no usable height. Such fixes are passed on
            // uncorrected rather than shifted by the geoid.
            if (double.IsNaN(positionToUpdate.SeaLevelAltitude)
                || positionToUpdate.SeaLevelAltitude == 0)
            {
                return;
            }

            // An ellipsoidal project datum needs no geoid. Only the ellipsoidal height is
            // re-expressed, so this branch runs even when no geoid is loaded.
            if (_resolvedDatum == VerticalDatum.Ellipsoid)
            {
                await ReportEllipsoidalHeightInProjectDatumAsync(positionToUpdate);
                return;
            }

            if (_geoid == null)
            {
                return;
            }

            // Positions from providers that don't deliver orthometric heights
            // are corrected only when they carry a geoid height from which
            // the ellipsoidal height can be recovered.
            if (!IsGeoidCompatibleLocationProvider(_geolocationManager.CurrentProvider, _application)
                && (positionToUpdate.GeoidHeight ?? 0) == 0)
            {
                return;
            }

            // The receiver's orthometric altitude excludes its own geoid
            // height; the ellipsoidal height carries them across datum shifts.
            double receiverGeoidHeight = positionToUpdate.GeoidHeight ?? 0;
            // A NaN geoid height would poison every derived value. It is treated as zero, so the
            // altitude alone stands in for the ellipsoidal height.
            if (double.IsNaN(receiverGeoidHeight))
            {
                receiverGeoidHeight = 0;
            }

            // Receivers report altitude above their own geoid. Adding that geoid height back
            // recovers the ellipsoidal height. Example: 80.0 m + 25.0 m = 105.0 m.
            double receiverEllipsoidalHeight = positionToUpdate.SeaLevelAltitude
                + receiverGeoidHeight;

            // A geoid without a reference SRID is evaluated against WGS 84 heights.
            int geoidSensitiveSrid = _geoid.ReferenceSrid ?? SpatialReferenceDirectory.Wgs84Srid;
            double ellipsoidalHeight = await ConvertEllipsoidalHeightAsync(
                    positionToUpdate,
                    receiverEllipsoidalHeight,
                    geoidSensitiveSrid)
                ?? receiverEllipsoidalHeight;

            (double latitude, double longitude) = await LocationInWgs84Async(positionToUpdate);

            // The separation is sampled at the WGS 84 location, falling back to the live
            // coordinates if that transform fails.
            double geoidSeparation = await _geoid.EvaluateHeightAsync(
                latitude,
                GetAdjustedLongitude(longitude));

            if (double.IsNaN(geoidSeparation))
            {
                // Outside of the geoid grid the correction is unknown; keep
                // the received altitude unchanged.
                if (!_hasShownOutOfGeoidRangeNotification)
                {
                    await UserNotification.Show(
                        string.Format(StringResources.Geoid_OutOfRangeFormat, _geoid.ModelName),
                        StringResources.Geoid_SelectDifferentModel,
                        NotificationSeverity.Error,
                        NotificationPriority.Normal);

                    _hasShownOutOfGeoidRangeNotification = true;
                }

                return;
            }

            // Grids may store separations in units other than metres. Subtracting an unconverted
            // value from the metre heights would skew every altitude.
            geoidSeparation = DorneBex.Core.Units.UnitConverter.ConvertValue(
                geoidSeparation,
                _geoid.DataUnit,
                DorneBex.Core.Units.Unit.Meter);

            // Orthometric height is ellipsoidal height minus geoid separation. Example: 105.2 m −
            // 25.2 m = 80.0 m. Both operands must be in metres, which is why the separation is
            // converted first.
            double seaLevelAltitudeWithUserGeoid = ellipsoidalHeight - geoidSeparation;

            // The ellipsoidal height itself is a datum height too: when the
            // project datum differs from the receiver's datum, it is
            // reconciled as well.
            double? geoidHeight = await ProjectEllipsoidalHeightAsync(
                positionToUpdate,
                receiverEllipsoidalHeight);
            // Snapshot of the coordinates as received, taken before any field changes. After the
            // writes below, the position is compared against it to detect whether this pass
            // changed anything.
            var received = (RawXyz)positionToUpdate;

            positionToUpdate.GeoidModelName = _geoid.ModelName;
            positionToUpdate.SeaLevelAltitude = seaLevelAltitudeWithUserGeoid;
            // The lifted subtraction yields null when the project ellipsoidal height is null, and
            // the fallback then stores the separation. Example: a project height of 105.2 m and a
            // corrected altitude of 80.0 m give 25.2 m.
            positionToUpdate.GeoidHeight = geoidHeight - seaLevelAltitudeWithUserGeoid
                ?? geoidSeparation;

            // Preserve the receiver's seen value -- but on the first
            // correction only. A correction downstream of an earlier one must
            // keep the original seen coordinates, not the previous
            // correction's result.
            if ((RawXyz)positionToUpdate != received)
            {
                // The ??= keeps an Original set by an earlier pass. A later correction in a chain
                // therefore never overwrites the receiver's seen coordinates with an intermediate
                // result.
                positionToUpdate.Original ??= received;
            }
        }

        /// <summary>
        ///     For an ellipsoidal project datum, adjusts the position's geoid
        ///     height so the ellipsoidal height it implies is expressed in the
        ///     project's reference system. Left alone when the height can't
        ///     be converted between the two datums.
        /// </summary>
        private async Task ReportEllipsoidalHeightInProjectDatumAsync(GnssPosition position)
        {
            // With no geoid height, there is no ellipsoidal height to re-express.
            if (position.GeoidHeight is not double geoidHeight || double.IsNaN(geoidHeight))
            {
                return;
            }

            double receiverEllipsoidalHeight = position.SeaLevelAltitude + geoidHeight;

            // The geoid height is rewritten only when the project datum gives a different
            // ellipsoidal height. Example: with an altitude of 80.0 m and a project height of
            // 105.3 m, the geoid height becomes 25.3 m.
            if (await ProjectEllipsoidalHeightAsync(position, receiverEllipsoidalHeight)
                    is double geoidHeightInProjectDatum
                && geoidHeightInProjectDatum != receiverEllipsoidalHeight)
            {
                position.GeoidHeight = geoidHeightInProjectDatum - position.SeaLevelAltitude;
            }
        }

        /// <summary>
        ///     Expresses a receiver-delivered ellipsoidal height in the
        ///     project reference system, or null when that won't do
        ///     (non-geocentric project or receiver datums, heights that
        ///     can't be transformed).
        /// </summary>
        private async Task<double?> ProjectEllipsoidalHeightAsync(
            GnssPosition position,
            double receiverEllipsoidalHeight)
        {
            // A missing source SRID is taken as WGS 84. A missing project SRID means the same as
            // the receiver, so the height is returned unchanged.
            int receiverSrid = (int)(position.SourceSrid ?? 4326L);
            int projectSrid = (int)(position.Srid ?? receiverSrid);

            if (projectSrid == receiverSrid)
            {
                return receiverEllipsoidalHeight;
            }

            // Only heights between two modern geocentric datums are
            // converted; legacy datums and unknown SRIDs on either side leave
            // the height alone.
            bool receiverModern = await IsModernGeocentricDatumAsync(receiverSrid);

            // Short-circuits, so the project datum is looked up only when the receiver's datum is
            // modern.
            bool projectModern = receiverModern
                && await IsModernGeocentricDatumAsync(projectSrid);

            if (!projectModern)
            {
                return null;
            }

            return await ConvertEllipsoidalHeightAsync(position, receiverEllipsoidalHeight, projectSrid);
        }

        /// <summary>
        ///     Whether the given SRID's datum is a modern geocentric datum
        ///     (one without WGS84 parameters, with zero parameters, or with a
        ///     small translation). Unknown SRIDs are treated as legacy.
        /// </summary>
        private async Task<bool> IsModernGeocentricDatumAsync(int srid)
        {
            try
            {
                var coordinateSystem = await _heightServices.Directory.LookupCoordinateSystem(
                    srid,
                    SpatialReferenceAuthority.Any);

                var datum = coordinateSystem?.GetHorizontalDatum();
                if (datum == null)
                {
                    return false;
                }

                var wgs84Parameters = datum.Wgs84Parameters;

                // A translation length of at most ModernDatumMaxTranslation metres counts as
                // modern. Example: (3, 4, 0) gives 5.0 m, which is included; (3, 4, 1) gives about
                // 5.1 m, which is excluded.
                return wgs84Parameters == null
                       || wgs84Parameters.HasZeroValuesOnly
                       || Math.Sqrt(
                           wgs84Parameters.Dx * wgs84Parameters.Dx
                           + wgs84Parameters.Dy * wgs84Parameters.Dy
                           + wgs84Parameters.Dz * wgs84Parameters.Dz)
                       <= ModernDatumMaxTranslation;
            }
            catch (Exception e)
            {
                _logger.LogWarning(
                    e,
                    "Could not look up coordinate system {Srid}; treating its datum as legacy.",
                    srid);
                // Lookup failures count as legacy, which makes the caller leave the height
                // unconverted.
                return false;
            }
        }

        /// <summary>
        ///     Expresses a height in the point's source reference system at
        ///     its location into the target reference system; null on failure
        ///     (logged once, so a datum grid path problem can't flood the log
        ///     while streaming positions).
        /// </summary>
        private async Task<double?> ConvertEllipsoidalHeightAsync(
            GnssPosition position,
            double ellipsoidalHeight,
            int targetSrid)
        {
            // Transformed from the receiver's seen coordinates whenever an
            // earlier correction changed the live position.
            var point = AsReceived(position, ellipsoidalHeight);

            // The transformed height comes back in the point's SeaLevelAltitude field.
            return await TryTransformFromSourceAsync(position, point, targetSrid)
                ? point.SeaLevelAltitude
                : null;
        }

        /// <summary>
        ///     Latitude/longitude for the grid evaluation, in WGS 84.
        /// </summary>
        private async Task<(double latitude, double longitude)> LocationInWgs84Async(
            GnssPosition position)
        {
            // Height 0 is used because only the horizontal coordinates are needed here.
            var point = AsReceived(position, 0);

            return await TryTransformFromSourceAsync(
                       position,
                       point,
                       SpatialReferenceDirectory.Wgs84Srid)
                ? (point.Latitude, point.Longitude)
                : (position.Latitude, position.Longitude);
        }

        private static GnssPosition AsReceived(GnssPosition position, double height)
        {
            (double x, double y) = position.Original is { } raw
                ? (raw.RawX, raw.RawY)
                : (position.Longitude, position.Latitude);

            // Builds a fresh position, so transforming it never alters the live fix. The timestamp
            // is copied in case the transform depends on the epoch.
            return new GnssPosition(y, x, height) { TimeStamp = position.TimeStamp };
        }

        private async Task<bool> TryTransformFromSourceAsync(
            GnssPosition position,
            GnssPosition point,
            int targetSrid)
        {
            int sourceSrid = (int)(position.SourceSrid ?? 4326L);

            if (sourceSrid == targetSrid)
            {
                // The same SRID on both sides needs no transform and counts as success.
                return true;
            }

            try
            {
                await _heightServices.Transform<GnssPosition>(sourceSrid, targetSrid, point);
                return true;
            }
            catch (Exception e)
            {
                (int Source, int Target) failure = (sourceSrid, targetSrid);

                // The log repeats only when the failing source/target pair changes. Alternating
                // between two failing pairs would log each time.
                if (_failedHeightConversion != failure)
                {
                    _failedHeightConversion = failure;

                    _logger.LogWarning(
                        e,
                        "Could not convert positions from {Source} to {Target} for the geoid; using them unconverted.",
                        sourceSrid,
                        targetSrid);
                }

                return false;
            }
        }

        private double GetAdjustedLongitude(double longitude)
        {
            // Grids stored with longitudes beyond 180 are sampled with
            // shifted longitudes.
            if (_geoid!.LongitudeMax > 180 && longitude < 0)
            {
                // Example: for a grid spanning 0–360, longitude −105 is sampled at 255. This
                // assumes such grids don't also hold negative longitudes.
                return longitude + 360;
            }

            return longitude;
        }

        /// <summary>
        ///     Returns true when the provider's current position is an
        ///     orthometric height (on MSL) which geoid corrections apply to.
        /// </summary>
        /// <remarks>
        ///     NMEA sources and connected GNSS receivers deliver MSL altitude.
        ///     Location Services counts only on Android.
        /// </remarks>
        public static bool IsGeoidCompatibleLocationProvider(
            IGeoLocator? currentProvider,
            IApplication application)
        {
            // An NMEA locator counts only while it has a processor attached.
            if (currentProvider is INmeaGeoLocator { NmeaProcessor: not null })
            {
                return true;
            }

            IGnssReceiver? receiver = (currentProvider as IGnssReceiverGeoLocator)?.Receiver;
            // A receiver counts only while connected. A disconnected receiver falls through to the
            // remaining checks.
            if (receiver is { IsConnected: true })
            {
                return true;
            }

            // Location Services qualifies only on Android, and only when matched by its exact
            // provider name.
            if (application.Platform == ApplicationPlatform.Android
                && currentProvider?.ProviderName == "Location Services")
            {
                return true;
            }

            return false;
        }

        private void SetDecoratee(IGeolocationManager decoratee)
        {
            _decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));
        }

        public Task<IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken)
        {
            return _decoratee.DetectAvailableProviders(cancellationToken);
        }

        public Task EnableProvider(IGeoLocator locator)
        {
            return _decoratee.EnableProvider(locator);
        }

        public IGeoLocator CurrentProvider => _decoratee.CurrentProvider;

        public bool IsUserDisconnect
        {
            get => _decoratee.IsUserDisconnect;
            set => _decoratee.IsUserDisconnect = value;
        }

        public IReadOnlyList<IGeoLocator> LastDetectedProviders => _decoratee.LastDetectedProviders;

        public event EventHandler CurrentProviderChanged
        {
            add => _decoratee.CurrentProviderChanged += value;
            remove => _decoratee.CurrentProviderChanged -= value;
        }

        public event EventHandler<ProviderEventArgs> ProviderDetected
        {
            add => _decoratee.ProviderDetected += value;
            remove => _decoratee.ProviderDetected -= value;
        }

        public event EventHandler<ProviderEventArgs> ProviderRemoved
        {
            add => _decoratee.ProviderRemoved += value;
            remove => _decoratee.ProviderRemoved -= value;
        }

        public event EventHandler<ProviderEventArgs> ProviderUpdated
        {
            add => _decoratee.ProviderUpdated += value;
            remove => _decoratee.ProviderUpdated -= value;
        }

        public Task<GnssPosition> GetLastKnownLocationAsync()
        {
            return _decoratee.GetLastKnownLocationAsync();
        }

        public Task<GnssPosition> GetPositionAsync(TimeSpan? timeout, CancellationToken? cancellationToken)
        {
            return _decoratee.GetPositionAsync(timeout, cancellationToken);
        }

        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken)
        {
            return _decoratee.StartListeningAsync(minimumTime, minimumDistance, cancellationToken);
        }

        public Task<bool> StopListeningAsync()
        {
            return _decoratee.StopListeningAsync();
        }

        public bool IsListening => _decoratee.IsListening;

        public GnssPosition LastReceivedPosition => _decoratee.LastReceivedPosition;

        public string ProviderName => _decoratee.ProviderName;

        public event EventHandler IsListeningChanged
        {
            add => _decoratee.IsListeningChanged += value;
            remove => _decoratee.IsListeningChanged -= value;
        }

        public Task<IGeoLocationSession> StartCaptureSession()
        {
            return _decoratee.StartCaptureSession();
        }

        public Task<IGeoLocationSession> StartNavigationSession()
        {
            return _decoratee.StartNavigationSession();
        }
    }
}
