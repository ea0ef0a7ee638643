/*
 * Checks GeoJsonImportableSourceProvider.LooksLikeGeoJson, which judges JSON by its top-level
 * "type". A sniffed stream is left at position 0 so the import can read it from the start, and the
 * path overload gives false for a file that does not exist.
 */
using System.IO;
using System.Text;
using DorneBex.Core.IO;
using Galsanex.Data.Import;
using Xunit;

namespace Galsanex.Tests.Data;

public class GeoJsonSniffTests
{
    [Fact]
    public void GeoJsonInAJsonFileIsRecognisedAndTheStreamIsRewoundForTheImport()
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("{\"name\":\"parcels\",\"type\":\"FeatureCollection\",\"features\":[]}"));

        Assert.True(GeoJsonImportableSourceProvider.LooksLikeGeoJson(stream));
        Assert.Equal(0, stream.Position);
    }

    /// <summary>
    /// False is expected for each of these: a top-level type that is no GeoJSON kind, "Feature"
    /// only inside a nested object or an array, cut-off JSON, and text that is not JSON at all.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"Template\",\"forms\":[]}")]
    [InlineData("{\"settings\":{\"type\":\"Feature\"}}")]
    [InlineData("[{\"type\":\"Feature\"}]")]
    [InlineData("{\"type\":")]
    [InlineData("not json")]
    public void OtherJsonOrBrokenTextIsNotGeoJson(string content)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));

        Assert.False(GeoJsonImportableSourceProvider.LooksLikeGeoJson(stream));
    }

    [Fact]
    public void AFileIsSniffedByItsContentAndAMissingFileIsNotGeoJson()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
        try
        {
            File.WriteAllText(path, "{\"type\":\"Point\",\"coordinates\":[1,2]}");
            Assert.True(GeoJsonImportableSourceProvider.LooksLikeGeoJson(new FilePath(path)));
        }
        finally
        {
            File.Delete(path);
        }

        Assert.False(GeoJsonImportableSourceProvider.LooksLikeGeoJson(new FilePath(path)));
    }
}
