/*
 * Shows a single pin on a preview map at a given position, with clustering and auto-tracking
 * turned off.
 */
using DynamicData;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// Lightweight map for previewing a project's last-known position as a
/// single pin.
/// </summary>
public class ProjectPositionPreviewMapViewModel : SearchableMapViewModel
{
	public ProjectPositionPreviewMapViewModel(
		IMapLayerService mapLayers,
		IGeoLocator geolocator,
		IProjectStorage storage,
		IApplication app,
		IAppSettings appSettings,
		IGeometryMeasurements geometryMeasurements,
		ILoggerFactory loggerFactory)
		: base(mapLayers, geolocator, storage, app, appSettings, geometryMeasurements, loggerFactory)
	{
		this.DisableClustering = true;
	}

	public void Load(Point2D position, string color, AppIcon icon)
	{
		if (position == null)
		{
			return;
		}

		// The pin is a copy of the position, carries no label and is excluded from extent and hit
		// testing.
		var point = new ScreenGeometryViewModel(this, new Point2D(position.X, position.Y))
		{
			Color = color,
			Icon = icon,
			IsLabelVisible = false,
			ExcludeFromExtentAndHitTest = true,
		};

		// Clearing first removes pins left by earlier Load calls.
		if (this.ScreenGeometrySource.Count > 0)
		{
			this.ScreenGeometrySource.Clear();
		}

		this.AddGeometry(point);

		// Marks loading as finished, stops tracking and asks the view to zoom to the map extent.
		this.IsLoaded = true;
		this.IsLoading = false;
		this.AutoTrack = false;
		this.RaiseZoomToExtentRequest();
	}

	protected override bool CanAutoTrack() => false;
}
