/*
 * Shows one point from geospatial trait data, the one at Index, and caches it against the trait
 * data's UpdatedAt so it is parsed only when that timestamp changes. DisplayValue first tries a
 * formatted value with both axes and elevation, then the position's own text, then the base text.
 * Viewing details opens a manual coordinate dialog. After the dialog closes, a new standalone
 * editor writes the chosen coordinate back to the record and soft-saves it, or an error toast is
 * shown.
 */
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public partial class GeoPointTraitDataRenderer(RecordData<GeoSpatialTraitData> recordData, IProjectStorage storage, ILogger logger, int index = 0) : 
    GeoSpatialTraitDataRenderer(recordData, storage, logger, index)
{
    /// <summary>
    /// The cached point and the UpdatedAt it was read at. A null point is never kept as a valid
    /// entry, so when deserialization yields nothing, every read of Position parses again.
    /// </summary>
    private (GnssPosition, DateTimeOffset) _cachedPoint = (default!, default);

    public override string DisplayValue
    {
        get
        {
            var display = GeometryMeasurements.GetDisplayValue(Position, GeometryDisplayOptions.IncludeAxis1 | GeometryDisplayOptions.IncludeAxis2 | GeometryDisplayOptions.IncludeElevation);
            // Falls back in order: the formatted measurement, the position's ToString, then the
            // base renderer's text when there is no position at all.
            return !string.IsNullOrWhiteSpace(display) ? display : Position?.ToString() ?? base.DisplayValue;
        }
    }

    /// <summary>
    /// Reading this does not trigger deserialization; it turns true only after Position has been
    /// read and found a point.
    /// </summary>
    public bool IsDeserialized => _cachedPoint.Item1 != null;

    protected override Task OnViewDetails()
    {
        // With no point there is nothing to edit, so the base behaviour runs instead of the
        // coordinate dialog.
        if (Position == null)
        {
            return base.OnViewDetails();
        }

        var message = new ManualCoordinateMessage(Position);
        // Runs only after the dialog is hidden. The editor is created fresh for this record and
        // disposed when the callback ends.
        message.AfterHidden(async m =>
        {
            using StandaloneRecordTraitEditor editor = await StandaloneRecordTraitEditor.Create(RecordData, Storage);
            // Any other editor type, or a dialog closed without a result coordinate, ends at the
            // error toast instead of saving.
            if (editor.TraitDataEditor is GeoPointTraitDataEditor pointEditor && m.ResultCoordinate is { } coordinate)
            {
                pointEditor.Geometry = coordinate;
                await editor.SoftSave();
            }
            else
            {
                await new ToastNotification("Failed to update record with coordinate data", "Error", NotificationSeverity.Error).Show();
            }
        });
        // The returned task is the dialog's Show; the save happens later, inside the hidden
        // callback.
        return message.Show();
    }

    public override IGeometry? Geometry => Position;

    /// <summary>
    /// The point at Index as a GNSS position, parsed again only when the trait data's UpdatedAt
    /// changes. A point that is not a GNSS position is wrapped, taking Y as latitude and X as
    /// longitude.
    /// </summary>
    public GnssPosition? Position
    {
        get
        {
            if (_cachedPoint.Item1 == null || _cachedPoint.Item2 != TraitData.UpdatedAt)
            {
                var point = TraitData.DeserializePoint(Index);
                // A plain point is wrapped with Y as latitude and X as longitude, and its Z
                // becomes the altitude only for a Point3D. Otherwise the altitude is NaN, which
                // the exploded renderer reports as no value.
                _cachedPoint = (point as GnssPosition ?? (point == null ? null! : new GnssPosition(point.Y, point.X, (point as Point3D)?.Z ?? double.NaN)), TraitData.UpdatedAt);
            }
            return _cachedPoint.Item1;
        }
    }
}
