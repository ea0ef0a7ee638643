using System.Threading.Tasks;
using GARRINIX.Geometry;
using ProjNet.CoordinateSystems;

namespace GARRINIX.CoordinateSystems;

/// <summary>
/// Converts points between a current source and target SRID.
/// </summary>
public interface ISpatialReferenceServices
{
	ISpatialReferenceDirectory Directory { get; }
	int SourceSrid { get; }
	int TargetSrid { get; }
	CoordinateSystem? FromSystem { get; }
	CoordinateSystem? ToSystem { get; }
	/// <summary>
	/// When set, a 3D transform returns the height it was given instead of the shifted one.
	/// </summary>
	bool PreserveHeightsOnDatumShift { get; set; }
	void UpdateTargetSrid(CoordinateSystem toSystem);
	void UpdateSourceSrid(CoordinateSystem fromSystem);
	Task UpdateTargetSrid(int targetSrid);
	Task UpdateSourceSrid(int sourceSrid);
	void Transform<T>(T point) where T : Point2D;
	/// <summary>
	/// Uses the given pair and ignores the current source and target.
	/// </summary>
	Task Transform<T>(int fromSrid, int toSrid, T point) where T : Point2D;
	(double newX, double newY) Transform(double x, double y);

	(double newX, double newY, double newZ) Transform(double x, double y, double z);

	/// <summary>
	/// The area the system is meant for, from the local coordinate system store; null when none is known.
	/// </summary>
	Task<CrsAreaOfUse?> GetAreaOfUse(CoordinateSystem crs);

	/// <summary>
	/// The SRID of the US State Plane zone whose area of use holds the point (longitude X,
	/// latitude Y); null when the local coordinate system store knows none there.
	/// </summary>
	int? GetStatePlaneSridForLocation(Point2D point2D);
}
