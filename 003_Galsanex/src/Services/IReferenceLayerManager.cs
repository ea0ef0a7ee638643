using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DynamicData;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using Galsanex.Map;
using Galsanex.Model;
using Galsanex.Ioc;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.Services;

/// <summary>
/// Pending sync direction for a reference layer, or its notification suppressed.
/// </summary>
public enum ReferenceLayerSyncStatus
{
    None,
    Upload,
    Download,
    DisableNotification
}

/// <summary>
/// Manages reference layer files locally and in the cloud, including user prompts and settings.
/// </summary>
public interface IReferenceLayerManager
{
    Task DeleteCloudReferenceFile(ProjectReferenceLayerMetaData metaData,
        OfflineLayer offlineLayer, ReferenceLayerMenuItem referenceLayerMenuItem);

    /// <summary>
    /// Returns whether the download succeeded; cancelling the token source aborts it and progress
    /// reports bytes.
    /// </summary>
    Task<bool> Download(ProjectReferenceLayerMetaData metaData, ReferenceLayerMenuItem referenceLayerMenuItem,
        CancellationTokenSource cancellationTokenSource, IProgress<long> progressHandler);

    Task PromptToUpload(ProjectReferenceLayerMetaData metaData, OfflineLayer offlineLayer,
        ReferenceLayerMenuItem referenceLayerMenuItem, CancellationToken token, IProgress<long> progressHandler);

    Task PromptToDeleteCloudReferenceFile(ProjectReferenceLayerMetaData metaData, OfflineLayer offlineLayer,
        ReferenceLayerMenuItem menuItem);

    Task PromptToDeleteLocalReferenceFile(OfflineLayer offlineLayer, ReferenceLayerMenuItem referenceLayerMenuItem,
        ProjectReferenceLayerMetaData metaData);

    Task PromptCloudOverwriteWithNewFile(ProjectReferenceLayerMetaData metaData, OfflineLayer offlineLayer,
        ReferenceLayerMenuItem referenceLayerMenuItem, CancellationToken token, IProgress<long> progressHandler);

    Task PromptLocalOverwriteWithNewFile(ProjectReferenceLayerMetaData metaData, OfflineLayer offlineLayer,
        ReferenceLayerMenuItem referenceLayerMenuItem, CancellationTokenSource cancellationTokenSource, IProgress<long> progressHandler);

    Task ResetResourceLayerDeviceRequest(ProjectReferenceLayerMetaData metaData, ReferenceLayerMenuItem referenceLayerMenuItem);

    Task PromptReferenceLayerAvailableIfWarranted(ISelectableLayerMapViewModel selectableLayerMapViewModel);

    Task<IReadOnlyList<OfflineReferenceLayerMetaData>> GetReferenceLayerMetaData();
    Task<IObservableCache<OfflineReferenceLayerMetaData, string>> GetReferenceLayerMetaDataObservableCache();

    Task SaveReferenceLayerSetting(ProjectReferenceLayerMetaData metaData);

    /// <summary>
    /// Applies the update function to the current metadata and returns the stored result.
    /// </summary>
    Task<ProjectReferenceLayerMetaData> UpdateReferenceLayerSetting(
        ProjectReferenceLayerMetaData metaData,
        Func<ProjectReferenceLayerMetaData, ProjectReferenceLayerMetaData> update);

    /// <summary>
    /// Sets whether the layer is required for project users.
    /// </summary>
    Task ToggleRequiredState(ProjectReferenceLayerMetaData projectMetaData, bool toggle);

    /// <summary>
    /// Imports a reference-layer archive into the active project: picks
    /// the .mbtiles / .mbtiles.zip, registers it, and uploads. Shared by
    /// the GIS map layers menu and the loose-files import dialogs.
    /// </summary>
    Task<bool> ImportReferenceLayer(ISelectableLayerMapViewModel map);

    /// <summary>
    /// Lets the user enter a real-world origin point for a locally
    /// positioned (non-georeferenced) MBTiles archive so MapLibre can
    /// place it on the map the same way a geospatial archive lays each
    /// zoom level onto the ground. The entered mid-point is converted
    /// from the project's current coordinate system into the archive's
    /// own tiling space using that archive's tile metadata
    /// (bounds / attribution) and only that conversion is persisted.
    /// Returns true if the layer was updated and should be rebuilt.
    /// </summary>
    Task<bool> EditGeoreferenceAsync(OfflineLayer layer, ISelectableLayerMapViewModel map);

    /// <summary>
    /// Map layer service this manager uses.
    /// </summary>
    IMapLayerService MapLayerService { get; }
    IApplication App { get; }
}
