using System;
using System.Collections.Generic;
using Galsanex.Map;
using Galsanex.ViewModel.Map;
using GARRINIX.Geometry;
using Mapbox.Vector.Tile;
using Xunit;

namespace Galsanex.Tests.Core;

/// <summary>
/// The tile-space geometry of vector tile layers as the map's feature query reads it.
/// </summary>
public class VectorTileGeoUtilitiesTests
{
    [Theory]
    [InlineData(0, 0, 0, 2048, 2048, 0.0, 0.0)]
    [InlineData(0, 0, 1, 0, 0, -180.0, 85.0511)]
    [InlineData(1, 1, 1, 4096, 4096, 180.0, -85.0511)]
    public void Tile_space_maps_to_web_mercator_longitude_and_latitude(int x, int y, int z, long tileX, long tileY, double longitude, double latitude)
    {
        var point = (Point2D)VectorTileGeoUtilities.TileFeatureToGeography(
            new TileCoordinates(x, y, z),
            new List<ArraySegment<Coordinate>> { new(new[] { new Coordinate { X = tileX, Y = tileY } }) },
            Tile.GeomType.Point,
            4096)!;

        Assert.Equal(longitude, point.X, 3);
        Assert.Equal(latitude, point.Y, 3);
    }

    [Theory]
    [InlineData(100, 100, true)]
    [InlineData(200, 200, false)]
    [InlineData(500, 100, false)]
    [InlineData(302, 100, true)]
    public void A_tap_hits_a_polygon_inside_its_outer_ring_or_near_its_edge_but_not_in_its_hole(long x, long y, bool hit)
    {
        var polygon = new VectorTileFeature
        {
            GeometryType = Tile.GeomType.Polygon,
            Geometry =
            {
                Ring((0, 0), (300, 0), (300, 300), (0, 300)),
                Ring((150, 150), (250, 150), (250, 250), (150, 250)),
            },
        };

        Assert.Equal(hit, VectorTileGeoUtilities.CoordinateInFeature(new Coordinate { X = x, Y = y }, polygon, 5));
    }

    private static ArraySegment<Coordinate> Ring(params (long X, long Y)[] points)
    {
        var ring = new Coordinate[points.Length + 1];
        for (int i = 0; i < points.Length; i++)
        {
            ring[i] = new Coordinate { X = points[i].X, Y = points[i].Y };
        }

        ring[^1] = ring[0];
        return new ArraySegment<Coordinate>(ring);
    }
}
