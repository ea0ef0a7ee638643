/*
 * Creates a record at the current GPS position, or renames an existing record, without any
 * navigation. It builds an EditRecordViewModel directly, hands it an EditRecordMessage through
 * OnAppearing, calls Save, and then reads the stored record back from the message's SavedRecord.
 * Capture first checks, in order, that a usable fix exists, that the type is still
 * quick-capturable and that the position passes the filters, and it returns null at the first
 * failure. Both public methods catch and log exceptions, return null instead of throwing, and
 * dispose the view model on every exit.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using GARRINIX.Positioning;
using Galsanex.Subscription;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map; using Galsanex;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.Services;

/// <summary>
/// Headless shortcut capture. Given a shortcut's <see cref="RecordType"/>, creates a new record
/// of that type at the current GPS fix by driving an off-nav <see cref="EditRecordViewModel"/>
/// (opened, populated, saved, and disposed — no nav push). Returns the saved record, or null on
/// abort or failure.
/// </summary>
public sealed class ShortcutCaptureService : IShortcutCaptureService
{
    private readonly IApplication _app;
    private readonly IProjectStorage _storage;
    private readonly IAppSettings _appSettings;
    private readonly IAccountManager _accountManager;
    private readonly IUserAccessService _userAccessService;
    private readonly IGeolocationManager _geoLocationManager;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    /// <summary>
    /// Every dependency must be non-null. The logger factory is kept as well as the logger because
    /// each view model built here is given the same factory.
    /// </summary>
    public ShortcutCaptureService(
        IApplication app,
        IProjectStorage storage,
        IAppSettings appSettings,
        IAccountManager accountManager,
        IUserAccessService userAccessService,
        IGeolocationManager geoLocationManager,
        ILoggerFactory loggerFactory)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _userAccessService = userAccessService ?? throw new ArgumentNullException(nameof(userAccessService));
        _geoLocationManager = geoLocationManager ?? throw new ArgumentNullException(nameof(geoLocationManager));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = loggerFactory.CreateLogger<ShortcutCaptureService>();
    }

    /// <summary>
    /// A null recordType returns null without logging. When origin is given, it is passed to the
    /// quick-capturable check and also becomes a prepopulated relationship on the new record.
    /// </summary>
    public async Task<Record?> CaptureAsync(RecordType recordType, Record? origin = null)
    {
        if (recordType == null)
        {
            return null;
        }

        if (!_geoLocationManager.HasUsableQuickCaptureFix())
        {
            _logger.LogInformation("Quick capture aborted — GPS has no valid fix");
            return null;
        }

        // The position is read once, after the fix check, so the same sample is filtered and
        // stored as the geometry.
        GnssPosition position = _geoLocationManager.LastReceivedPosition;

        // A stale shortcut (type demoted or permission revoked since pinning) must not write through.
        if (!await recordType.IsQuickCapturableAsync(_storage, origin).ConfigureAwait(false))
        {
            _logger.LogInformation(
                "Quick capture aborted — {RecordType} is no longer quick-capturable",
                recordType.Name);
            return null;
        }

        // The filters run only after the type check passes, so a stale shortcut never reaches the
        // rejection presenter.
        if (!await IsPositionAcceptedAsync(position).ConfigureAwait(false))
        {
            return null;
        }

        // Headless is set on the request, and the geometry is a single point built from the one
        // position.
        EditRecordMessage request = new(recordType)
        {
            PrePopulatedGeoSpatial = new Point2D[] { position },
            Headless = true
        };

        if (origin != null)
        {
            request.PrepopulatedRecords = new List<EditRecordMessage.PrepopulatedRelationshipField>
            {
                new(origin)
            };
        }

        // A new view model is created for each call and never reused, which lets the finally block
        // dispose it without affecting any other capture.
        EditRecordViewModel viewModel = new(
            _app,
            _storage,
            _appSettings,
            _accountManager,
            _userAccessService,
            _loggerFactory);

        try
        {
            // OnAppearing runs to completion before Save.
            await viewModel.OnAppearing(request).ConfigureAwait(false);
            bool saved = await viewModel.Save().ConfigureAwait(false);

            // A false result from Save is logged as a warning and returns null, while a thrown
            // exception goes to the catch below.
            if (!saved)
            {
                _logger.LogWarning("Quick capture save returned false for {RecordType}", recordType.Name);
                return null;
            }

            // The record is read from the request object after Save, not from the view model.
            return request.SavedRecord;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Quick capture failed for {RecordType}", recordType.Name);
            return null;
        }
        finally
        {
            // Dispose also runs on the early returns and when an exception is caught.
            viewModel.Dispose();
        }
    }

    /// <summary>
    /// The error-threshold filter and the geoid filter are combined and run through a toast
    /// presenter. A rejection is logged with its rationale and turns into false, which ends the
    /// capture. The composite filter is disposed when the method returns.
    /// </summary>
    private async Task<bool> IsPositionAcceptedAsync(GnssPosition position)
    {
        using CompositeGnssPositionFilter filter = new(
            new ErrorThresholdPositionFilter(_appSettings),
            new GeoidNotAppliedPositionFilter(_app.Ioc.Get<IProjectManager>()));

        var result = await new GnssPositionFilterToastPresenter(filter)
            .Filter(position)
            .ConfigureAwait(false);

        if (result.Rejected)
        {
            _logger.LogInformation(
                "Quick capture aborted — position rejected: {Rationale}",
                result.RejectionRationale);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The existing record is passed into the message, so the view model edits that record instead
    /// of creating a new one, and the saved result is read back from the same message.
    /// </summary>
    public async Task<Record?> RenameAsync(Record record, string updatedName)
    {
        EditRecordMessage request = new(record.RecordType, record);

        // Pre-created ViewModel allows the IDisposable pattern to work with DI. I'm sure there are other patterns that could be employed,
        // but this one is working best I can figure. Have to dispose the view model altogether.
        EditRecordViewModel viewModel = new(
            _app,
            _storage,
            _appSettings,
            _accountManager,
            _userAccessService,
            _loggerFactory);

        try
        {
            await viewModel.OnAppearing(request).ConfigureAwait(false);

            // The name editor is matched by the reserved name trait, ignoring case. An editor
            // whose RecordTypeTrait is null yields a null name and is never matched.
            RecordValueEditor? nameEditor = viewModel.RecordTraits
                .FirstOrDefault(t => ReservedTraits.NameResource.EqualsIgnoreCase(t.RecordTypeTrait?.GetTraitName()));

            // When no name trait exists, or it is not a string editor, the user sees an error
            // message. Capture failures, by contrast, are only logged. Nothing is saved in that
            // case.
            if (nameEditor?.TraitData is not StringTraitDataEditor nameTrait)
            {
                await UserNotification.ShowError(
                    StringResources.Shortcut_RenameErrorMessage,
                    StringResources.Shortcut_RenameErrorTitle);

                return null;
            }

            // Make the rename trigger a resequence
            nameTrait.ResequenceOnEdit = true;
            nameTrait.Value = updatedName;

            bool saved = await viewModel.Save().ConfigureAwait(false); // ConfigureAwait(false) silences threading warnings from SQLite

            if (!saved)
            {
                _logger.LogWarning("Failed to rename record to {updatedName}", updatedName);
                return null;
            }

            return request.SavedRecord;
        }
        catch (Exception e)
        {
            // The log uses the record's id and its name as it was before the rename.
            _logger.LogError(e, "Quick rename failed for record: {RecordId} - {RecordName}", record.Id, record.Name);
            return null;
        }
        finally
        {
            viewModel.Dispose();
        }
    }
}
