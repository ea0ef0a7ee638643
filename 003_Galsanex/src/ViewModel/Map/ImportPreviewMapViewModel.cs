/*
 * Shows a preview of geometries to be imported. Load turns the message's geometries into screen
 * geometry view models, puts an optional intended-region outline first, replaces whatever the map
 * held, marks loading finished and asks the view to zoom to the extent. Tracking is switched off
 * in Load and CanAutoTrack always returns false, so the view stays on the previewed data instead
 * of following the device.
 */
using DynamicData;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using System.Linq;
using Galsanex.Model;
using Galsanex.ViewModel;

namespace Galsanex.ViewModel.Map;

/// <inheritdoc cref="ScreenViewModel"/>
public class ImportPreviewMapViewModel :
    SearchableMapViewModel
{
    /// <summary>
    /// Used only for the intended-region outline, so it stands apart from the message's own
    /// geometry color.
    /// </summary>
    public const string RegionColor = "#FF7043";

    /// <summary>
    ///     Creates an instance of the view model.
    /// </summary>
    /// <param name="mapLayers"><inheritdoc/></param>
    /// <param name="geolocator"><inheritdoc/></param>
    /// <param name="storage"><inheritdoc/></param>
    /// <param name="app"><inheritdoc/></param>
    /// <param name="appSettings"><inheritdoc/></param>
    /// <param name="geometryMeasurements"><inheritdoc/></param>
    /// <param name="loggerFactory"><inheritdoc/></param>
    public ImportPreviewMapViewModel(
        IMapLayerService mapLayers,
        IGeoLocator geolocator,
        IProjectStorage storage,
        IApplication app,
        IAppSettings appSettings,
        IGeometryMeasurements geometryMeasurements,
        ILoggerFactory loggerFactory
    ) : base(mapLayers, geolocator, storage, app, appSettings, geometryMeasurements, loggerFactory)
    {
    }

    public void Load(
        ImportPreviewMessage message
    )
    {
        var geometries = message.Geometries;
        var color = message.Color;
        var intendedRegion = message.IntendedRegionGeometry;

        // Null geometries are skipped; every remaining geometry shares the message color and a
        // hidden label, drawn dashed when the message is an outline and solid otherwise.
        var viewModels = geometries.Where(g => g is not null).Select(g => new ScreenGeometryViewModel(this, g)
        {
            Color = color,
            Label = message.CoordinateSystemName,
            IsLabelVisible = false,
            LineStyle = message.IsOutline ? StrokeStyle.Dashed : StrokeStyle.Solid
        }).ToList();

        if (intendedRegion is not null)
        {
            // Inserted at index 0 so it comes before the imported geometries. It is left out of
            // the extent and hit testing unless the data is out of bounds, so the zoom then also
            // covers the region.
            viewModels.Insert(0, new ScreenGeometryViewModel(this, intendedRegion)
            {
                Color = RegionColor,
                Label = message.IntendedRegionName,
                IsLabelVisible = !string.IsNullOrEmpty(message.IntendedRegionName),
                LineStyle = StrokeStyle.Solid,
                ExcludeFromExtentAndHitTest = !message.IsOutOfBounds
            });
        }

        // When there's no data in the preview, the property changes don't trigger here.
        if (ScreenGeometrySource.Count > 0)
        {
            ScreenGeometrySource.Clear();
        }
        AddGeometry(viewModels);

        IsLoaded = true;
        IsLoading = false;

        // Shut down tracking if it's on, and zoom to extent
        AutoTrack = false;
        // Raised after AddGeometry so the extent includes the geometries just added.
        RaiseZoomToExtentRequest();
    }

    protected override bool CanAutoTrack() => false;

}
