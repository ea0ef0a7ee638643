using System.IO;
using Galsanex.Data.Export.Dxf;
using IxMilia.Dxf;
using Xunit;

namespace Galsanex.Tests.Data;

public class DxfGeoDataTests
{
    [Fact]
    public void The_model_space_record_points_at_the_geographic_data_that_carries_the_wkt()
    {
        const string wkt = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxf");
        try
        {
            var file = new DxfFile();
            DxfGeoDataHandler.UpdateCRSInformation(file, wkt);
            file.Save(path);
            var text = File.ReadAllText(path);

            // 100000 is the first handle of the geographic data dictionary (hex 186A0).
            Assert.Contains("BLOCK_RECORD\r\n  5\r\n", text);
            Assert.Contains("102\r\n{ACAD_XDICTIONARY\r\n360\r\n186A0\r\n102\r\n}\r\n", text);
            Assert.Contains("  0\r\nDICTIONARY\r\n  5\r\n186A0\r\n", text);
            Assert.Contains("  0\r\nGEODATA\r\n", text);
            Assert.Contains("301\r\n" + wkt + "\r\n", text);
            Assert.Contains("  2\r\nADE_PROJECTION\r\n", text);
            Assert.Contains(DxfGeoDataHandler.ModelSpaceBlockRecordHandlePlaceholder, text);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
