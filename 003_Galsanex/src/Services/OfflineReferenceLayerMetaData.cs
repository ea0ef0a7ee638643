/*
 * Extends the project's reference layer settings with the layer's local sync state, which is kept
 * out of JSON and read through the sync state file supplied at construction.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Newtonsoft.Json;
using Galsanex.ViewModel.Map;

namespace Galsanex.Services;

public record OfflineReferenceLayerMetaData : ProjectReferenceLayerMetaData
{
    public OfflineReferenceLayerMetaData(
        ProjectReferenceLayerMetaData projectSetting,
        ReferenceLayerSyncStateFile syncStateFile) : base(projectSetting)
    {
        SyncStateFile = syncStateFile;
    }

    [JsonIgnore]
    public ReferenceLayerSyncStatus SyncStatus => SyncStateFile.LayerSyncStatus;

    [JsonIgnore]
    public ReferenceLayerSyncStateFile SyncStateFile { get; init; }
}
