using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Data;
using Galsanex.Data.Export.Dxf;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Record = Galsanex.Storage.Model.Record;
using GARRINIX.Geometry;
using Microsoft.Extensions.Logging.Abstractions;
using NetTopologySuite.Geometries;
using Xunit;

namespace Galsanex.Tests.Data;

public class DxfExportTests
{
    [Fact]
    public async Task Records_are_written_as_blocks_on_their_layer_with_transformed_coordinates()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxf");
        try
        {
            var wells = new RecordType("Wells", 3, "#00FF00");
            var well = new Record("Well 7", wells, new Dictionary<RecordTypeTrait, TraitDataBase>());
            var input = new List<DxfEntityCreationInput>
            {
                new(well, [new Point2D(12.5, 41.25)], "Well 7", [("Depth", "30")]),
                new(well, [new Line2D([new Point2D(12, 41), new Point2D(13, 42)])], "Well 7 line", [], DxfLayerOverride: "Pipes/Main"),
            };

            await new DxfFileWriter(NullLogger.Instance).Write(path, input,
                p => Task.FromResult(new Coordinate(p.X * 1000, p.Y * 1000)),
                new CoordinateSystemInfo(3857, "WGS 84 / Pseudo-Mercator", "EPSG", null, ProjNet.CoordinateSystems.ProjectedCoordinateSystem.WebMercator.WKT),
                false, new TitleBlockInfo("Survey", "WGS 84 / Pseudo-Mercator", 3857, false, new DateTime(2026, 1, 2)));

            var text = File.ReadAllText(path);
            // The block counter runs across records; a layer override loses the characters DXF forbids.
            Assert.Contains("GALSANEX_WELLS_0", text);
            Assert.Contains("GALSANEX_PIPESMAIN_1", text);
            Assert.Contains("12500", text);
            Assert.Contains("41250", text);
            Assert.Contains("13000", text);
            Assert.Contains("Well 7", text);
            Assert.Contains("Depth", text);
            Assert.Contains("Survey", text);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task The_geographic_data_places_the_drawing_at_a_written_point_and_its_longitude_and_latitude_on_model_space_with_owners_of_the_file()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxf");
        try
        {
            var wells = new RecordType("Wells", 3, "#00FF00");
            var well = new Record("Well 7", wells, new Dictionary<RecordTypeTrait, TraitDataBase>());
            var input = new List<DxfEntityCreationInput> { new(well, [new Point2D(12.5, 41.25)], "Well 7", []) };

            await new DxfFileWriter(NullLogger.Instance).Write(path, input,
                p => Task.FromResult(new Coordinate(p.X * 1000, p.Y * 1000)),
                new CoordinateSystemInfo(3857, "WGS 84 / Pseudo-Mercator", "EPSG", null, ProjNet.CoordinateSystems.ProjectedCoordinateSystem.WebMercator.WKT),
                false, new TitleBlockInfo("Survey", "WGS 84 / Pseudo-Mercator", 3857, false, new DateTime(2026, 1, 2)));

            var lines = File.ReadAllLines(path).Select(l => l.Trim()).ToList();
            var geoData = lines.IndexOf("GEODATA");
            double Value(string code) => double.Parse(lines[lines.IndexOf(code, geoData) + 1], System.Globalization.CultureInfo.InvariantCulture);
            // Design point (10, 20) in drawing coordinates, reference point (11, 21) as longitude and latitude.
            Assert.Equal((12500, 41250, 12.5, 41.25), (Value("10"), Value("20"), Value("11"), Value("21")));

            var pairs = Enumerable.Range(0, lines.Count / 2).Select(i => (Code: lines[2 * i], Value: lines[2 * i + 1])).ToList();
            var handles = pairs.Where(p => p.Code is "5" or "105").Select(p => p.Value).ToHashSet();
            Assert.All(pairs.Where(p => p.Code is "330" or "360" && p.Value != "0"), p => Assert.Contains(p.Value, handles));
            // The model space block record is the first object named *MODEL_SPACE; it is GEODATA's host block
            // (after its version) and the block the sort table sorts.
            var modelSpace = pairs.Take(pairs.IndexOf(("2", "*MODEL_SPACE"))).Last(p => p.Code == "5").Value;
            Assert.Equal(new[] { modelSpace, modelSpace },
                new[] { pairs[pairs.IndexOf(("100", "AcDbGeoData")) + 2].Value, pairs[pairs.IndexOf(("100", "AcDbSortentsTable")) + 1].Value });
        }
        finally
        {
            File.Delete(path);
        }
    }
}
