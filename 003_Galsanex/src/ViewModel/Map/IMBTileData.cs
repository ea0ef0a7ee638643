/*
 * Reads an MBTiles file: its path, metadata values by key, the maximum zoom, the tiles available
 * at a zoom level, and raw tile bytes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.Map;

public interface IMBTileData
{
    // File metadata properties
    string Filepath { get; }

    // Tile metadata properties
    bool? IsGalsanexGeneratedVectorTile { get; }

    int? MaxZoom { get; }

    // Core MBTiles operations
    Task<List<MBTileData.MBTile>> GetAvailableTilesAtZoomLevel(int zoomLevel);

    string GetMetadataValue(string key);

    /// <summary>
    /// The flag tells whether y already follows MBTiles row numbering.
    /// </summary>
    Task<byte[]> ReadRawTileData(int x, int y, int zoomLevel, bool yIsInMBTileFormat);
}
