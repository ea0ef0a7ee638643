/*
 * Drives MeasureSessionViewModel through AddPoint, using a faked measurement service, to check
 * when Result stays empty and what it reports for the distance and polygon tools. Each test pins
 * the current culture to invariant in the constructor, and Dispose restores it afterwards, so
 * formatted headlines read the same on every machine.
 */
using System.Collections.Generic;
using System.Globalization;
using DorneBex.Gis.Units;
using GARRINIX.Geometry;
using Galsanex.Data;
using Galsanex.Model;
using Galsanex.ViewModel.Map.Measuring;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;

namespace Galsanex.Tests.ViewModels;

public class MeasureSessionTests : System.IDisposable
{
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    public MeasureSessionTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    public void Dispose() => CultureInfo.CurrentCulture = _culture;

    /// <summary>
    /// The measurement fake is given a length and an area keyed by the names GetLength and GetArea,
    /// so each test decides what the session measures; null leaves the shape unmeasurable.
    /// </summary>
    private static MeasureSessionViewModel Create(GeoDistance? length, Area? area = null) =>
        new(Fake<IAppSettings>.Create(),
            Fake<IGeometryMeasurements>.Create(new Dictionary<string, object>
            {
                [nameof(IGeometryMeasurements.GetLength)] = length,
                [nameof(IGeometryMeasurements.GetArea)] = area,
            }),
            NullLoggerFactory.Instance);

    [Fact]
    public void DistanceCountsSegmentsAndTakesTheHeadingOfTheLastSegment()
    {
        MeasureSessionViewModel session = Create(new GeoDistance(1000));
        session.Tool = MeasureTool.Distance;

        session.AddPoint(new Point2D(0, 0));
        // A single point does not make a segment yet, so nothing is measured.
        Assert.True(session.Result.IsEmpty);

        session.AddPoint(new Point2D(0, 1)); // north
        session.AddPoint(new Point2D(1, 1)); // then east

        Assert.False(session.Result.IsEmpty);
        Assert.Equal(2, session.Result.SegmentLengths.Count);
        // Three points make two segments, and the last runs from (0,1) to (1,1), due east, so its
        // azimuth is 90 when compared to zero decimal places.
        Assert.Equal(90, session.Result.Bearing!.Value.Azimuth, 0);
    }

    [Fact]
    public void PolygonNeedsThreeVerticesAndAnUnmeasurableShapeCountsAsZero()
    {
        MeasureSessionViewModel session = Create(null, null);
        session.Tool = MeasureTool.Polygon;

        session.AddPoint(new Point2D(0, 0));
        session.AddPoint(new Point2D(1, 0));
        Assert.True(session.Result.IsEmpty);

        session.AddPoint(new Point2D(1, 1));

        Assert.False(session.Result.IsEmpty);
        // The third vertex completes the polygon, and with both measurements null the headline
        // starts with zero.
        Assert.StartsWith("0", session.Result.Headline);
    }
}
