using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.ViewModel;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using Galsanex.Model;
using GeoLine = GARRINIX.Geometry.Line3D;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// Geospatial trait data view model where the Geometry is a line.
/// Can store a geojson string, a tgos string and a gnss positions array.
/// Uses lat/long as per GeoJSON requirements.
/// </summary>
public class GeoLineTraitDataEditor : GeoSpatialTraitDataEditor
{
	#region Construction

	public GeoLineTraitDataEditor(IRecordValueEditor host, MutableGeospatialTraitData traitData)
		: base(host, traitData)
	{
		Initialize(traitData.Value);
	}

	public GeoLineTraitDataEditor(GeoSpatialTraitDataArrayEditor parent, GeospatialValue? value)
		: base(parent, value)
	{
		Initialize(value);
	}

	protected override void Initialize(GeospatialValue? value)
	{
		var line = value != null
						? value.DeserializeLine()
						: null;
		if (line?.Points != null)
		{
			// Points that are not already GNSS positions are wrapped, taking Y as latitude and X
			// as longitude with Z kept.
			SetPoints(line.Points.Select(p => p as GnssPosition
													?? new GnssPosition(p.Y, p.X,
																	p.Z)).ToArray());
		}
	}
	#endregion // Construction

	#region Properties

	private LineString? _line;

	/// <summary>
	/// NetTopologySuite Line geometry
	/// </summary>
	public LineString? Line
	{
		get => _line;
		private set => SetProperty(ref _line, value);
	}

	private GnssPosition[]? _points;

	/// <summary>
	/// GNSS positions that make up the line
	/// </summary>
	public GnssPosition[]? Points
	{
		get => _points;
		set
		{
			// Change notifications are raised only when SetPoints reports that something changed.
			if (!SetPoints(value))
				return;

			OnPropertyChanged(nameof(Points));
			// Overriden geometry uses points for lines
			OnPropertyChanged(nameof(Geometry));
		}
	}

	/// <summary>
	/// Stores the positions and rebuilds the line from them (longitude as X, latitude as Y); a line
	/// needs two positions. Returns false when the positions did not change.
	/// </summary>
	private bool SetPoints(GnssPosition[]? points)
	{
		if (ReferenceEquals(points, _points) || (points != null && _points != null && points.SequenceEqual(_points)))
			return false;

		_points = points;
		_geometry = null;
		Line = points is { Length: > 1 }
				   ? new LineString(points.Select(p => new CoordinateZ(p.Longitude, p.Latitude, p.SeaLevelAltitude)).ToArray())
				   : null;
		return true;
	}

	#endregion // Properties

	#region Method Overrides

	private GeoLine? _geometry;

	/// <summary>
	/// Generic geometry object from the Gis library, used in all our geospatial view models
	/// </summary>
	public override IGeometry? Geometry
	{
		// The line is built lazily from Points and cached; it stays null while Points is null.
		get => _geometry ??= Points == null
										? null
										: new GeoLine(new List<Point3D>(Points));

		set
		{
			if (Equals(value, _geometry))
				return;

			if (value is GeoLine geoLine)
			{
				_geometry = geoLine;
			}
			else if (value is Line2D line2)
			{
				// Convert to 3D
				_geometry = new GeoLine(line2.Points.Select(p => (p as Point3D) ?? new Point3D(p.X, p.Y, 0))); // Default to zero for Z dimension
			}
			else
				throw new InvalidOperationException("Geometry must be a line type");

			// The line is committed from its points, so they take the new geometry's vertices.
			Points = _geometry.Points.Select(p => p as GnssPosition ?? new GnssPosition(p.Y, p.X, p.Z)).ToArray();
			OnPropertyChanged(nameof(Geometry));
		}
	}

	#endregion // Method Overrides

	#region IRecordValueEditor

	protected internal override bool CommitToTraitData()
	{
		// Store geojson and gnss positions
		if (Line != null)
		{
			// The bounding box is taken from Points, so Points must be non-null and non-empty
			// whenever Line is set, or Min and Max will throw.
			TraitData.Value = new GeospatialValue(Line.ToGeoJson(), Points,
													(Points!.Min(m => m.Longitude)), // need to provide MinLongitude
													(Points!.Min(m => m.Latitude)), // need to provide MinLatitude
													(Points.Max(m => m.Longitude)), // need to provide MaxLongitude
													(Points.Max(m => m.Latitude))); // need to provide MaxLatitude
			return true;
		}

		// With no line, an optional trait is cleared and marked for deletion, while a required one
		// only logs a warning; both return false.
		if (!RecordTypeTrait.Required)
		{
			TraitData.Value = null; // handle delete since this is not required but may have null by user input
			MarkForDelete();
		}
		else
		{
			Logger.LogWarning("{TraitName} is required, but the line data has not been set", TraitName);
		}

		return false;
	}

	#endregion // IRecordValueEditor
}
