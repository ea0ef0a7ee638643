using System.Linq;
using System.Text.Json;
using Galsanex.Map;
using Xunit;

namespace Galsanex.Tests.Core;

/// <summary>
/// The field list of a vector tile layer as the tile set's metadata JSON gives it.
/// </summary>
public class VectorTileLayerFieldsTests
{
    [Fact]
    public void Layer_fields_read_from_the_metadata_and_are_written_back()
    {
        var info = JsonSerializer.Deserialize<VectorTileInformation>(
            "{\"vector_layers\":[{\"id\":\"roads\",\"description\":\"\",\"fields\":{\"name\":\"String\",\"lanes\":3}}]}")!;

        var fields = info.VectorLayers.Single().Fields;
        Assert.Equal("String", fields.GetField("name"));
        Assert.Equal("3", fields.GetField("lanes"));
        Assert.Contains("\"lanes\":3", JsonSerializer.Serialize(fields));
    }
}
