/*
 * Manages the map's layers. Offline layers and online tile sources sit in DynamicData observable
 * caches keyed by string, beside a selected tile layer. It imports and deletes offline layers,
 * creates and unregisters vector tile handlers, reads and updates per-layer styles, keeps
 * per-layer and global search text, and converts vector layers to vector tiles. Events report base
 * map and offline layer updates.
 */
using DynamicData;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;

namespace Galsanex.ViewModel.Map;

public interface IMapLayerService
{
    public IObservableCache<OfflineLayer, string> OfflineLayers { get; }

    public IObservableCache<MapTileLayerSource, string> OnlineLayers { get; }

    /// <summary>
    /// Synchronous, unlike DeleteOfflineLayer and ImportOfflineLayer, which are asynchronous.
    /// </summary>
    public void AddOrUpdateOfflineLayer(OfflineLayer layer);

    public void RemoveOfflineLayer(OfflineLayer layer);

    public MapTileLayerSource SelectedTileLayer { get; set; }

    public Task DeleteOfflineLayer(OfflineLayer layer);

    /// <summary>
    /// overwrite defaults to false, while autoRename has no default and must be given.
    /// </summary>
    public Task<OfflineLayer> ImportOfflineLayer(string fileName, Stream stream, bool autoRename, bool overwrite = false);

    event System.EventHandler BaseMapLayerUpdated;

    event System.EventHandler<OfflineLayerUpdatedEventArgs> OfflineLayerUpdated;

    void RaiseOfflineLayerUpdated(OfflineLayer layer);

    void UnregisterVectorTileHandler(OfflineLayer layer);

    /// <summary>
    /// Inverts yIsInMBTileFormat to convert between TMS (used in offline packages) and XYZ (used by internet) coordinates
    /// </summary>
    IVectorTileHandler CreateVectorTileHandler(OfflineLayer layer, MBTileData mbTileData);

    /// <summary>
    /// Pulls the styles for the corresponding layer (assumed to be some sort of vector reference tile)
    /// </summary>
    Task<List<ReferenceLayerFeatureStyle>> GetStylesForLayer(OfflineLayer layer);

    Task UpdateStylesForOfflineLayer(OfflineLayer layer, List<ReferenceLayerFeatureStyle> styles);

    void UpdateSearch(OfflineLayer layer, string searchText);

    void UpdateGlobalSearch(string searchText);

    string GetSearch(OfflineLayer layer);

    /// <summary>
    /// Takes a progress message, so callers can show progress while the conversion runs.
    /// </summary>
    Task<OfflineLayer> ConvertVectorLayerToVectorTileThenImport(
        string fileName,
        bool autoRename,
        bool overwrite,
        ProgressMessage progressMessage);

    /// <summary>
    /// Returns image bytes for a style sample; this signature does not fix their format.
    /// </summary>
    byte[] GenerateSampleImageFromStyle(ReferenceLayerFeatureStyle style);
}
