/*
 * Edits one polygon geospatial value by keeping three linked forms in step: an array of GNSS
 * positions, a NetTopologySuite polygon built from them, and a lazily created Polygon3D geometry.
 * Loading, and setting Points or Geometry, all go through SetPoints, which rebuilds the polygon
 * and clears the cached geometry so the next Geometry read recreates it. CommitToTraitData writes
 * the polygon's GeoJSON, the positions and their bounding box back to the trait data.
 */
using System.Collections.Generic;
using System.Linq;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.ViewModel;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using Galsanex.Model;
using Newtonsoft.Json.Linq;
using NetTopologySuite.Geometries;

using Polygon = NetTopologySuite.Geometries.Polygon;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public partial class GeoPolygonTraitDataEditor : GeoSpatialTraitDataEditor
{
    #region Members

    private GARRINIX.Geometry.Polygon3D _geometry;
    private GnssPosition[] _points;
    private Polygon _polygon;

    #endregion

    #region Object Model

    public GeoPolygonTraitDataEditor(IRecordValueEditor host, MutableGeospatialTraitData traitData)
        : base(host, traitData)
    {
        // Loads the stored polygon into the positions. If the value has no polygon or no rings,
        // Points stays null.
        Initialize(traitData.Value);
    }

    public GeoPolygonTraitDataEditor(GeoSpatialTraitDataArrayEditor parent, GeospatialValue value)
        : base(parent, value)
    {
        Initialize(value);
    }

    protected override void Initialize(GeospatialValue value)
    {
        if (value.DeserializePolygon() is { Rings: not null } poly)
        {
            // Only the outer (first) ring is kept, so any inner rings are dropped.
            var points = poly.Rings.FirstOrDefault();
            SetPoints(points == null
                          ? null
                          : points.Select(m => new GnssPosition(m.Y, m.X, m.Z)).ToArray());
        }
    }

    #endregion

    #region Public Properties

    public Polygon Polygon
    {
        get => _polygon;
        private set => SetProperty(ref _polygon, value, nameof(Polygon));
    }

    public GnssPosition[] Points
    {
        get => _points;
        set
        {
            // SetPoints returns false for an unchanged array, so no change notifications are
            // raised in that case.
            if (!SetPoints(value))
            {
                return;
            }
            OnPropertyChanged();
            // Geometry is also announced because SetPoints cleared its cache.
            OnPropertyChanged(nameof(Geometry));
        }
    }

    /// <summary>
    /// Stores the positions and rebuilds the polygon from them (longitude as X, latitude as Y), closing
    /// the ring; a polygon needs three positions. Returns false when the positions did not change.
    /// </summary>
    private bool SetPoints(GnssPosition[] points)
    {
        // The same array instance, or an element-wise equal one, counts as unchanged.
        if (ReferenceEquals(points, _points) || (points != null && _points != null && points.SequenceEqual(_points)))
        {
            return false;
        }

        _points = points;
        _geometry = null;
        // With null or fewer than three positions no polygon can be formed. It still returns true
        // so that listeners refresh.
        if (points is not { Length: > 2 })
        {
            Polygon = null;
            return true;
        }

        var ring = points.Select(p => new CoordinateZ(p.Longitude, p.Latitude, p.SeaLevelAltitude)).ToList();
        // The ring must be closed: A,B,C becomes A,B,C,A. If the last point already matches the
        // first in 2D, nothing is added.
        if (!ring[0].Equals2D(ring[^1]))
        {
            ring.Add(ring[0]);
        }

        Polygon = new Polygon(new LinearRing(ring.ToArray()));
        return true;
    }

    public override IGeometry Geometry
    {
        // The cache is null after SetPoints, so it is rebuilt here from the current Points.
        get => _geometry ??= CreatePolygonGeometry();
        set
        {
            if (Equals(value, _geometry))
            {
                return;
            }
            if (value is GARRINIX.Geometry.Polygon3D poly)
            {
                _geometry = poly;
            }
            else if (value is GARRINIX.Geometry.Polygon2D poly2)
            {
                // 2D points that are not already Point3D get a Z of 0.
                _geometry = new GARRINIX.Geometry.Polygon3D(poly2.Rings.Select(
                                                                                r => r.Select(
                                                                                          p => p as Point3D
                                                                                              ?? new Point3D(p.X, p.Y, 0))
                                                                                      .ToList() as IList<Point3D>)
                                                                            .ToList());
            }
            else
            {
                throw new System.InvalidOperationException("Geometry must be a polygon type");
            }
            // The polygon is committed from its points, so they take the new geometry's outer ring.
            Points = _geometry.Rings[0].Select(p => p as GnssPosition ?? new GnssPosition(p.Y, p.X, p.Z)).ToArray();
            // Notifies about the Geometry change itself. The Points setter has already raised its
            // own notifications.
            OnPropertyChanged();
        }
    }

    #endregion

    #region Methods

    protected internal override bool CommitToTraitData()
    {
        // Without a polygon (fewer than three positions) the stored value is left untouched.
        if (Polygon is null)
        {
            //No geometry, so nothing has changed
            return false;
        }
        if (Points == null || Points.Length == 0)
        {
            return false;
        }
        // The bounding box comes from the positions. For longitudes 1,3,2 and latitudes 5,4,6 the
        // box is min (1,4) and max (3,6).
        var value = new Galsanex.Storage.Model.TraitData.GeospatialValue(
            Polygon.ToGeoJson(),
            JArray.FromObject(Points),
            Points.Min(m => m.Longitude),Points.Min(m => m.Latitude),
            Points.Max(m => m.Longitude),Points.Max(m => m.Latitude));
        TraitData.Value = value;
        return true;
    }

    private GARRINIX.Geometry.Polygon3D CreatePolygonGeometry()
    {
        GnssPosition[] points = Points;
        if (points == null || points.Length == 0)
        {
            return null;
        }

        // Appends the first position when the last one differs, closing the ring as SetPoints
        // does.
        if (points.FirstOrDefault() != points.LastOrDefault())
        {
            //close the poly so FirstOrDefault = LastOrDefault
            points = points.Append(points.FirstOrDefault()).ToArray();
        }
        return new GARRINIX.Geometry.Polygon3D(new List<Point3D>(points));
    }

    #endregion
}
