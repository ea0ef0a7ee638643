/*
 * Keeps GNSS position transformation in step with the open project and the active correction
 * source, and hands positions to the base decorator for the coordinate transform itself. When
 * project storage is initialized, or when a position arrives while the target SRID has drifted
 * from the project, the target CRS is reset to the project's geographic CRS, or to WGS84 when the
 * project has none. For each position, IsNtripActive decides whether correction data is in play.
 * The source SRID is then taken from the RTK service's datum, the last selected NTRIP profile, the
 * project or WGS84. Source and target SRIDs live on the shared SpatialServices object, so each
 * step here changes what the base transform uses next; the RTK-service datum setup is serialized
 * by a semaphore because both the project-open handler and the position path can run it.
 */
using GARRINIX.Devices.Hemisphere;
using DorneBex.Gis; using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Ntrip; using Galsanex.Configuration;
using GARRINIX.Positioning;
using DorneBex.Gis.Rtk;
using Mvvm.Core.Notification;
using DorneBex.WebApi.Shared.Rtk;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using System.Diagnostics;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel.Configuration;

namespace Galsanex;

public sealed class GeolocationCoordinateTransformDecorator : SpatialCoordinateTransformGeolocationManagerDecorator
{
    /// <summary>
    /// Pairs the project's SRID with the authority code of the geographic CRS derived from it. A
    /// ProjectSrid of 0 marks the WGS84 fallback for a project with no SRID.
    /// </summary>
    private record ProjectGeographicSrid(long ProjectSrid, long GeographicSrid);
    private readonly IAppSettings _appSettings;
    private readonly IProjectManager _projectManager;
    private readonly IRtkServiceApiClient _juniperRtkClient;
    /// <summary>
    /// Last SRID for which the missing-SRID toast was shown, so the warning appears once per
    /// distinct value. It starts at 0, so the first nonzero assumed SRID always triggers it.
    /// </summary>
    private long _lastNotifiedMissingSrid;
    /// <summary>
    /// Null until the first invalidation sets it. TransformPosition compares its GeographicSrid
    /// with the target to avoid re-resolving a projected project CRS on every position, and the
    /// NTRIP profile fallback reads it too.
    /// </summary>
    private ProjectGeographicSrid? _projectGeographicSrid;
    /// <summary>
    /// Single-slot semaphore, so only one run of EnsureJuniperRtkDatumIsProperlyConfigured changes
    /// the RTK service and source SRID at a time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    // The base logs through a LorroMex logger; this class logs through Microsoft.Extensions.Logging.
    private new ILogger Logger { get; }

    public GeolocationCoordinateTransformDecorator(IGeolocationManager geolocationManager,
        ISpatialReferenceDirectory spatialReferenceDirectory, IAppSettings appSettings,
        IProjectManager projectManager, IRtkServiceApiClient juniperRtkClient, ILoggerFactory loggerFactory)
        : base(geolocationManager, spatialReferenceDirectory, new MicrosoftLoggerAdapter(loggerFactory.CreateLogger<GeolocationCoordinateTransformDecorator>()))
    {
        Logger = loggerFactory.CreateLogger<GeolocationCoordinateTransformDecorator>();
        _appSettings = appSettings;
        _projectManager = projectManager;
        _juniperRtkClient = juniperRtkClient;
        // Set on the shared SpatialServices instance, so from construction on, every datum shift
        // it performs keeps heights.
        SpatialServices.PreserveHeightsOnDatumShift = true;
        // Unsubscribed in Dispose. Without that, the project manager would keep this decorator
        // alive and keep invoking it.
        _projectManager.ActiveStorageInitialized += OnProjectOpened;
    }

    /// <summary>
    /// Event handlers must be async void. An exception escaping one would be raised on the
    /// synchronization context, so every failure is caught and logged here. The invalidation is
    /// passed to the event args as a task, which lets the args handle the async work.
    /// </summary>
    private async void OnProjectOpened(object? sender, LocalStorageInfoEventArgs e)
    {
        try
        {
            await e.HandleAsync(() => InvalidateTargetCrsToMatchProject().AsTask());
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error occurred while invalidating target CRS to match project");
        }
    }

    /// <summary>
    /// With a project SRID: the project CRS is looked up under the Esri authority, and the target
    /// becomes its geographic CRS, not the project CRS itself. For example, a projected SRID P
    /// whose geographic CRS is G sets the target to G and records (P, G). The RTK-service datum is
    /// then reconciled. Without a project SRID, the target falls back to WGS84.
    /// </summary>
    private async ValueTask InvalidateTargetCrsToMatchProject()
    {
        int? projectSrid = _projectManager.ActiveStorage?.ProjectSrid;
        if (projectSrid != null)
        {
            // A projected project SRID never equals a geographic target, so this lookup runs on
            // every call for such projects. The check on _projectGeographicSrid in
            // TransformPosition keeps those calls rare.
            if (projectSrid != SpatialServices.TargetSrid)
            {
                var projectCs = await SpatialServices.Directory.LookupCoordinateSystem(projectSrid.Value, SpatialReferenceAuthority.Esri);
                var geogCs = projectCs.GetGeographicCrs();
                _projectGeographicSrid = new ProjectGeographicSrid(projectSrid.Value, geogCs.AuthorityCode);


                if (SpatialServices.TargetSrid != geogCs.AuthorityCode)
                {
                    SpatialServices.UpdateTargetSrid(geogCs);
                    Logger.LogInformation(
                        "Updated target CRS to match project CRS '{crsName}' (SRID: {srid})",
                        geogCs.Name, geogCs.AuthorityCode);
                }
            }
            // Runs whenever the project has an SRID, even if the target was already correct, so
            // the RTK service's local-datum setting follows the project.
            await EnsureJuniperRtkDatumIsProperlyConfigured();
        }
        else
        {
            if (SpatialServices.TargetSrid != SpatialReferenceDirectory.Wgs84Srid)
            {
                Logger.LogTrace("No target CRS specified for project, assuming WGS84");
                SpatialServices.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84);
                // Recorded only when the target actually changes here. If the target is already
                // WGS84, _projectGeographicSrid keeps its earlier value.
                _projectGeographicSrid = new ProjectGeographicSrid(0, SpatialReferenceDirectory.Wgs84Srid);
            }
        }
    }

    /// <summary>
    /// Positions without data are ignored. After any target reset, the base transform runs only
    /// when NTRIP is active or the source and target SRIDs differ; otherwise only the source SRID
    /// may be reset. At the end, Position.SourceSrid is filled only if unset, preferring the
    /// position's own Srid over the current source SRID.
    /// </summary>
    protected override async Task TransformPosition(GnssPositionReceivedEventArgs e)
    {
        if (e.Position == null)
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();

        var isNtripActive = IsNtripActive(out var ntripDevice);

        // Re-invalidation needs all three conditions: a project is open, its SRID differs from the
        // target, and the remembered geographic SRID differs too. A projected project whose
        // geographic CRS is already the target therefore skips this.
        if (_projectManager.ActiveStorage != null && _projectManager.ActiveStorage?.ProjectSrid != SpatialServices.TargetSrid && _projectGeographicSrid?.GeographicSrid != SpatialServices.TargetSrid)
        {
            if (_projectManager.ActiveStorage?.ProjectSrid != null)
            {
                Logger.LogDebug(
                    "Project SRID {projectSrid} does not match target SRID {targetSrid}, invalidating target CRS",
                    _projectManager.ActiveStorage?.ProjectSrid, SpatialServices.TargetSrid);
            }
            await InvalidateTargetCrsToMatchProject();

        }

        // When neither applies, source and target are equal and nothing is transformed. If the
        // else branch switches the source to WGS84, later positions take this path because the
        // SRIDs then differ.
        if (isNtripActive || SpatialServices.TargetSrid != SpatialServices.SourceSrid)
        {
            //sets the SourceSrid to the NTRIP transformation
            if (isNtripActive)
            {
                // IsNtripActive only returns true after assigning a non-null INtripDevice, so the
                // null-forgiving operator holds here.
                await EnsureNtripTransformationIsProperlyConfigured(ntripDevice!, e.Position);
            }
            else if (e.Position.FixQuality is not FixQuality.RTKFloat
                and not FixQuality.RTK and not FixQuality.Invalid && SpatialServices.SourceSrid != SpatialReferenceDirectory.Wgs84Srid)
            {
                Logger.LogInformation("NTRIP is not active, defaulting to WGS84 source datum");
                SpatialServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
            }

            await base.TransformPosition(e);
        }
        else
        {
            // Same fix-quality filter as above. Here the receiver's reported correction source
            // decides whether WGS84 is assumed.
            if (e.Position.FixQuality is not FixQuality.RTKFloat and not FixQuality.RTK
                and not FixQuality.Invalid && SpatialServices.SourceSrid != SpatialReferenceDirectory.Wgs84Srid)
            {
                //check to see if the receiver uses differential GNSS
                if (CurrentProvider is IGnssReceiverGeoLocator receiver
                    && receiver.Receiver is ICorrectedGeoLocator { ActiveCorrectionSource: CorrectionSourceType.None or CorrectionSourceType.SBAS or CorrectionSourceType.ATLAS }) //using wgs84
                {
                    // No correction, SBAS or ATLAS corrections are all treated as WGS84.
                    SpatialServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
                }
                else if (CurrentProvider is IGnssReceiverGeoLocator
                         {
                             Receiver: ICorrectedGeoLocator receiverWithUnknownCorrection
                         })
                {
                    // A correcting receiver with any other source leaves the source SRID unchanged
                    // and only logs.
                    Logger.LogWarning("Unknown correction source {correction}", receiverWithUnknownCorrection.ActiveCorrectionSource); //just log this for now
                }
                else
                {
                    // Covers providers that are not GNSS receivers and receivers that do not
                    // report a correction source.
                    Logger.LogInformation("Assuming WGS84 source datum, as correction source could not be determined");
                    SpatialServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
                }
            }
        }

        //from 3d earth context, we use source srid after receiving
        e.Position.SourceSrid ??= e.Position.Srid ?? SpatialServices.SourceSrid;

        // Measures the whole method, including awaited invalidations and lookups, and logs only
        // when it took more than 2 ms.
        if (stopwatch.ElapsedMilliseconds > 2)
        {
            Logger.LogDebug("Position transformation took: {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// The RTK service's session state takes priority. Only when it is not connecting or connected
    /// does the receiver's own NTRIP controller decide between the profile's SRID and WGS84.
    /// </summary>
    private async Task EnsureNtripTransformationIsProperlyConfigured(INtripDevice ntripDevice, GnssPosition position)
    {
        var ntripSettings = _appSettings.DeserializeNtripSettings();
        // Null when there are no profiles or none matches LastSelectedProfileId; the SRID chain
        // below then skips the profile.
        var profile =
            ntripSettings.Profiles?.FirstOrDefault(p => p.Id == ntripSettings.LastSelectedProfileId);
        switch (_juniperRtkClient.ActiveSession?.State)
        {
            case NtripState.Connecting or NtripState.Connected:
                await EnsureJuniperRtkDatumIsProperlyConfigured();
                break;
            default:
                if (ntripDevice.NtripController?.Connected == true)
                {
                    // Fallback order: profile SRID, then the project's geographic SRID, then the
                    // raw project SRID, then WGS84.
                    var srid = profile?.Srid ?? _projectGeographicSrid?.GeographicSrid ?? _projectManager.ActiveStorage?.ProjectSrid ?? SpatialReferenceDirectory.Wgs84Srid;
                    if (srid != SpatialServices.SourceSrid)
                    {
                        Logger.LogInformation(
                            "Updating Source SRID to '{SridName}' to match NTRIP profile",
                            profile?.SridName ?? srid.ToString());

                        await SpatialServices.UpdateSourceSrid(
                            (int)srid); //note that it's possible for user to have customized the profile table and invalidated the srid
                    }
                    else
                    {
                        //is this our default srid? If so, we should notify the user that the profile is missing the SRID
                        if (profile != null && profile.Srid == null)
                        {
                            Logger.LogTrace("NTRIP profile is missing SRID. Assuming {srid}", srid);
                            // The toast appears only on a pass where the assumed SRID already
                            // equals the source. For example, a profile without an SRID and a
                            // project geographic SRID G while the source is WGS84: the first
                            // position switches the source to G, the next shows the toast once,
                            // and later ones stay silent until the assumed SRID changes.
                            if (_lastNotifiedMissingSrid != srid)
                            {
                                _lastNotifiedMissingSrid = srid;
                                await ToastNotification.ShowWarning(
                                    $"Coordinate System is unspecified for NTRIP profile. Assuming SRID {srid}.");
                            }
                        }
                    }
                }
                else //normal source, set source srid back to wgs84
                {
                    // The controller is not connected, so no profile datum applies. The source
                    // returns to WGS84 unless the fix is RTK, RTK-float or invalid.
                    if (SpatialServices.SourceSrid != SpatialReferenceDirectory.Wgs84Srid)
                    {
                        switch (position.FixQuality)
                        {
                            case FixQuality.RTKFloat or FixQuality.RTK or FixQuality.Invalid:
                                break;
                            default:
                                Logger.LogDebug("Defaulting to WGS84 source datum since no NTRIP transformation is specified");
                                SpatialServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
                                break;
                        }
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Chooses between WGS84 and the RTK service's local datum. A project with a non-WGS84 SRID and
    /// a target that is not a likely global frame turns local datum on and derives the source from
    /// the session's datum specification. A likely global target, or a project with no SRID or with
    /// WGS84, turns local datum off and uses WGS84. Errors are logged and shown as a toast, not
    /// rethrown.
    /// </summary>
    private async Task EnsureJuniperRtkDatumIsProperlyConfigured()
    {
        try
        {
            await _lock.WaitAsync();

            var project = _projectManager.ActiveStorage;
            var projectSrid = project?.ProjectSrid;
            if (projectSrid != null && projectSrid != SpatialReferenceDirectory.Wgs84Srid)
            {
                // Compared against the project SRID itself, not its geographic SRID.
                if (SpatialServices.SourceSrid != projectSrid.Value)
                {
                    if (SpatialServices.ToSystem.IsLikelyGlobalReferenceFrame())
                    {
                        if (_juniperRtkClient.UseLocalDatum)
                        {
                            Logger.LogInformation("Updating Juniper RTK to use WGS84 datum to best match {crsName}", SpatialServices.ToSystem.Name);
                            await _juniperRtkClient.SetUseLocalDatum(false);
                        }
                        SpatialServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
                    }
                    else
                    {
                        if (!_juniperRtkClient.UseLocalDatum)
                        {
                            Logger.LogInformation("Updating Juniper RTK to use local datum to best match {crsName}", SpatialServices.ToSystem.Name);
                            await _juniperRtkClient.SetUseLocalDatum(true);
                        }

                        // Read after SetUseLocalDatum, so the specification reflects the session
                        // as it now stands; it may be null.
                        await UpdateSpatialServicesToMatchLocalDatum(_juniperRtkClient.ActiveSession?.DatumSpecification);
                    }
                }
            }
            else
            {
                if (_juniperRtkClient.UseLocalDatum)
                {
                    Logger.LogInformation("Updating Juniper RTK to use WGS84 datum");
                    await _juniperRtkClient.SetUseLocalDatum(false);
                }
                
                if (SpatialServices.SourceSrid != SpatialReferenceDirectory.Wgs84Srid)
                {
                    Logger.LogInformation("Updating Source SRID to WGS84 since project is in a global datum");
                    SpatialServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
                }
                
            }
        }
        catch (Exception ex)
        {
            const string message = "Failed to configure transformation for Juniper RTK";
            Logger.LogError(ex, message);
            await ToastNotification.ShowError(message);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Checks run from cheapest to most receiver-specific. Not listening, no receiver, or a
    /// receiver that is not an NTRIP device means false. A connecting or connected RTK-service
    /// session means true. Otherwise the receiver's controller and fix quality decide. ntripDevice
    /// is set whenever the receiver is an NTRIP device, even when false is returned.
    /// </summary>
    public bool IsNtripActive(out INtripDevice? ntripDevice)
    {
        ntripDevice = null;

        if (!IsListening)
        {
            return false;
        }

        if (CurrentProvider is not IGnssReceiverGeoLocator { Receiver: not null } locator)
        {
            return false;
        }

        ntripDevice = locator.Receiver as INtripDevice;

        if (ntripDevice == null)
        {
            return false;
        }

        //if ntrip session connected, it is active
        if (_juniperRtkClient.ActiveSession?.State is NtripState.Connecting or NtripState.Connected)
        {
            return true;
        }

        //there should be no ntrip session. However, we also need to check
        //to account for when ntrip does not actually establish a connection with the controller
        //or when ntrip bytes are actually received
        if (!ntripDevice.NtripController.Connected)
        {
            // Bytes were received through a disconnected controller, so only an RTK or RTK-float
            // fix counts as NTRIP.
            if (ntripDevice.NtripController.TotalBytesReceived > 0)
            {
                return locator.Receiver.FixQuality is FixQuality.RTK or FixQuality.RTKFloat;
            }

            return false;
        }

        // For this receiver type, the reported correction source is checked first and fix quality
        // is the fallback. DGPS is not accepted in that fallback.
        if (locator.Receiver is HemisphereReceiver hemisphere)
        {
            //if the active correction source is NTRIP, it is active
            if (JDiffXCommand.NtripSources.Contains(hemisphere.ActiveCorrectionSource) ||
                hemisphere.ActiveCorrectionSource == CorrectionSourceType.NTRIP)
            {
                return true;
            }

            return locator.Receiver.FixQuality is FixQuality.RTK or FixQuality.RTKFloat;
        }

        // For other receivers with a connected controller, DGPS also counts, along with RTK float
        // and RTK.
        return locator.Receiver.FixQuality is FixQuality.DGPS or FixQuality.RTKFloat or FixQuality.RTK;
    }

    /// <summary>
    /// The base class is disposed first. Only on explicit disposal is the event detached and the
    /// semaphore disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            _projectManager.ActiveStorageInitialized -= OnProjectOpened;
            _lock.Dispose();
        }
    }

    /// <summary>
    /// Maps the RTK service's datum specification to a source CRS. Datum names are matched
    /// case-insensitively, but realizations are matched exactly as given. Known names map directly.
    /// Anything else is looked up in the local cache by the text "Datum Realization", and WGS84 is
    /// used when nothing matches.
    /// </summary>
    private async Task UpdateSpatialServicesToMatchLocalDatum(DatumSpecification? datumSpecification)
    {
        if (datumSpecification == null)
        {
            Logger.LogWarning("Unable to update spatial services to match local datum: datum specification is null");
            // With no specification, the source is set to the target CRS, so the positions are
            // treated as already being in the target datum.
            if (SpatialServices.SourceSrid != SpatialServices.TargetSrid && SpatialServices.ToSystem != null)
            {
                Logger.LogWarning("No datum specification available; assuming source CRS matches target CRS {target}",
                    SpatialServices.ToSystem.Name);
                SpatialServices.UpdateSourceSrid(SpatialServices.ToSystem);
            }
            
            return;
        }
        switch (datumSpecification.Datum?.ToUpperInvariant())
        {
            case "ETRS89":
                // The doubled braces leave a literal {datum} placeholder in the message template,
                // filled with datumSpecification.
                Logger.LogDebug($"Local datum specification {{datum}} appears to be compatible with ETRS89",
                    datumSpecification);
                await SpatialServices.UpdateSourceSrid(4258);
                break;
            case "ITRF2014" or "ITRF2020":
                Logger.LogDebug($"Local datum specification {{datum}} appears to be compatible with WGS84",
                    datumSpecification);
                SpatialServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
                break;

            // Only these three realizations take fixed codes. Any other NAD83 realization falls to
            // the default branch.
            case "NAD83" when datumSpecification.Realization is "2011" or "PA11" or "MA11":
                switch (datumSpecification.Realization)
                {
                    case "2011":
                        Logger.LogDebug(
                            $"Local datum specification {{datum}} appears to be compatible with NAD83 (2011)",
                            datumSpecification);
                        await SpatialServices.UpdateSourceSrid(6318);
                        break;
                    case "PA11":
                        Logger.LogDebug(
                            $"Local datum specification {{datum}} appears to be compatible with NAD83 (PA11)",
                            datumSpecification);
                        await SpatialServices.UpdateSourceSrid(6321);
                        break;
                    case "MA11":
                        Logger.LogDebug(
                            $"Local datum specification {{datum}} appears to be compatible with NAD83 (MA11)",
                            datumSpecification);
                        await SpatialServices.UpdateSourceSrid(6324);
                        break;
                }

                break;
            default:
                switch (datumSpecification.Realization)
                {
                    // The when clause keeps NAD83 out of this branch, so NAD83 with an ITRF
                    // realization goes to the search.
                    case "ITRF2000" or "ITRF2008" or "ITRF2014" or "ITRF2020" when datumSpecification.Datum?.ToUpperInvariant() != "NAD83":
                        Logger.LogDebug(
                            $"Local datum realization {{datum}} appears to be compatible with WGS84",
                            datumSpecification);
                        SpatialServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
                        break;
                    default:
                        Logger.LogInformation("Local datum did not match a known realization. Searching for best match.");
                        // A null Datum still yields a search string, such as " 2011". Only
                        // geographic systems with a horizontal datum and a positive authority code
                        // are kept, and duplicates are removed by CoordinateSystemComparer.
                        var searchResults = (await SpatialServices.Directory.LocalCache.Search($"{datumSpecification.Datum} {datumSpecification.Realization}"))
                                .OfType<GeographicCoordinateSystem>()
                                .Where(c => c.HorizontalDatum != null && c.AuthorityCode > 0)
                                .Distinct(CoordinateSystemComparer.Instance)
                                .ToList();
                        switch (searchResults.Count)
                        {
                            case 0:
                                Logger.LogWarning(
                                    "No matching coordinate systems found for local datum: {DatumSpecification}", datumSpecification);
                                SpatialServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
                                break;
                            case 1:
                                Logger.LogDebug("Found exactly 1 match for datum specification {DatumSpecification}. Using {srid}", datumSpecification,
                                    searchResults[0].AuthorityCode);
                                SpatialServices.UpdateSourceSrid(searchResults[0]);
                                break;
                            default:
                                //more than 1 result, we will need to log them and pick the best one
                                Logger.LogError(
                                    "Multiple matching coordinate systems found for local datum: {DatumSpecification}. Using {srid}",
                                    datumSpecification, searchResults[0].AuthorityCode);

                                // The candidates are logged at warning level, but only when debug
                                // logging is enabled.
                                if (Logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
                                {
                                    foreach (var coordinateSystem in searchResults)
                                    {
                                        Logger.LogWarning("Candidate coordinate system: {srid} {name}",
                                            coordinateSystem.AuthorityCode, coordinateSystem.Name);
                                    }
                                }

                                // The first result is used as returned by the search, with no
                                // further ranking.
                                SpatialServices.UpdateSourceSrid(searchResults[0]);

                                break;
                        }

                        break;
                }

                break;
        }
    }
}
