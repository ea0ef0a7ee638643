/*
 * Reads values from a tile set's metadata dictionary, returning null when the key is absent and,
 * for the two zoom levels, also when the stored text is not an integer.
 */
using System.Globalization;

namespace Galsanex.ViewModel.Map;

public static class MBTileDataExtensions
{
    public static int? GetMaxZoomLevel(this MBTileData tileData)
    {
        // Parsing uses the invariant culture, so "12" gives 12 on any system locale, while "12.5"
        // or "abc" fails and yields null.
        if (tileData.Metadata.TryGetValue("maxzoom", out var maxzoomString)
            && int.TryParse(maxzoomString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxZoom))
        {
            return maxZoom;
        }

        return null;
    }

    public static int? GetMinZoomLevel(this MBTileData tileData)
    {
        if (tileData.Metadata.TryGetValue("minzoom", out var minzoomString) &&
            int.TryParse(minzoomString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minZoom))
        {
            return minZoom;
        }

        return null;
    }

    public static string GetMetadataField(this MBTileData tileData, string key) =>
        tileData.Metadata.TryGetValue(key, out var value) ? value : null;
}
