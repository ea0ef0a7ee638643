using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.ViewModel;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using Galsanex.Model;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// Geospatial trait data view model where the Geometry is a single point.
/// Stores a geojson string and the gnss position.
/// Uses lat/long as per GeoJSON requirements.
/// </summary>
public class GeoPointTraitDataEditor : GeoSpatialTraitDataEditor
{
	#region Construction

	public GeoPointTraitDataEditor(IRecordValueEditor host, MutableGeospatialTraitData traitData)
		: base(host, traitData)
	{
		Initialize(traitData.Value);
	}

	public GeoPointTraitDataEditor(GeoSpatialTraitDataArrayEditor parent, GeospatialValue? value)
		: base(parent, value)
	{
		Initialize(value);
	}

	protected override void Initialize(GeospatialValue? value)
	{
		// A point that is not already a GNSS position is wrapped, taking Y as latitude and X as
		// longitude with Z kept.
		Point2D? point = value?.DeserializePoint();
		if (point != null)
		{
			Position = point as GnssPosition
					   ?? new GnssPosition(point.Y, point.X, (point as Point3D)?.Z ?? double.NaN);
		}
	}

	#endregion // Construction

	#region Properties

	private GnssPosition? _position;

	/// <summary>
	/// GNSS position of the point
	/// </summary>
	public GnssPosition? Position
	{
		get => _position;
		set
		{
			if (!SetProperty(ref _position, value))
				return;

			Point = value == null
						? null
						: new NetTopologySuite.Geometries.Point(new CoordinateZ(value.Longitude, value.Latitude, value.SeaLevelAltitude));
			OnPropertyChanged(nameof(Geometry));
		}
	}

	private NetTopologySuite.Geometries.Point? _point;

	/// <summary>
	/// NetTopologySuite Point geometry
	/// </summary>
	public NetTopologySuite.Geometries.Point? Point
	{
		get => _point;
		private set => SetProperty(ref _point, value);
	}

	#endregion // Properties

	#region Method Overrides

	/// <summary>
	/// Generic geometry object from the Gis library, used in all our geospatial view models
	/// </summary>
	public override IGeometry? Geometry
	{
		get => Position;
		set
		{
			if (Equals(value, Position))
				return;

			Position = value switch
			{
				null => null,
				GnssPosition position => position,
				Point2D point => new GnssPosition(point.Y, point.X, (point as Point3D)?.Z ?? double.NaN),
				_ => throw new InvalidOperationException("Geometry must be a point type"),
			};
		}
	}

	/// <summary>
	/// A new record's point, while it has none (neither placed on the map nor moved), takes the
	/// receiver's position: with a receiver listening, + > Point opens the form without a capture
	/// on the map.
	/// </summary>
	protected override void OnGeoLocationChanged(object? sender, GnssPositionReceivedEventArgs e)
	{
		if (Position == null && Parent.RecordEditor?.IsEdit == false)
			Position = e.Position;
		base.OnGeoLocationChanged(sender, e);
	}

	#endregion // Method Overrides

	#region IRecordValueEditor

	protected internal override bool CommitToTraitData()
	{
		// Stored as storage reads it back: the GeoJSON text as is and the gnss position as the
		// metadata object; the bounding box of a point is the point itself.
		if (Point != null && Position != null)
		{
			TraitData.Value = new GeospatialValue(Point.ToGeoJson(), Newtonsoft.Json.JsonConvert.SerializeObject(Position),
													Position.Longitude, Position.Latitude,
													Position.Longitude, Position.Latitude);
			return true;
		}

		// With no point, an optional trait is cleared and marked for deletion, while a required one
		// only logs a warning; both return false.
		if (!RecordTypeTrait.Required)
		{
			TraitData.Value = null;
			MarkForDelete();
		}
		else
		{
			Logger.LogWarning("{TraitName} is required, but the point data has not been set", TraitName);
		}

		return false;
	}

	#endregion // IRecordValueEditor
}
