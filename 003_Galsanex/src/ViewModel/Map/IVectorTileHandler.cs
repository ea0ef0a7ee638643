/*
 * Converts raw vector tile bytes into image bytes and resolves a tile click into the matching
 * reference records. It reads and replaces feature styles, gets and sets layer and global filter
 * strings with a bool result, and tracks a selected feature id.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;

namespace Galsanex.ViewModel.Map;

public interface IVectorTileHandler
{
    Task<byte[]> ConvertVectorDataToImage(byte[] rawData);
    Task<List<ReferenceRecord>> WasGeometryClicked(TileClickInformation tileClickInformation);
    Task<List<ReferenceLayerFeatureStyle>> GetStyles();
    Task UpdateFeatureStyles(List<ReferenceLayerFeatureStyle> featureStyles);
    string GetLayerFilter();
    bool UpdateLayerFilter(string filterValue);
    bool UpdateGlobalFilter(string filterValue);
    void UpdateSelectedFeatureId(string value);
    string GetSelectedFeatureId();
}
