/*
 * Backs a map layer picker. When the screen appears it takes the map from the message and builds
 * up to three layer groups: record types, offline reference layers and online base map layers. It
 * then adds them to observable collections on the UI thread and loads the groups at the same time.
 * Each group is disposed along with this view model. A map geometry is traced back to its layer
 * option through a record type id, looked up among the record type options.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Model;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Services;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

public class MapLayerSelectorViewModel(
    ILocations locations,
    IDataStorage storage,
    IReferenceLayerManager referenceLayerManager,
    IApplication app,
    ILogger logger
) : ScreenViewModel<MapLayerSelectorMessage>(logger), IMapLayerSelectorViewModel, ICascadingSelectionHost
{
    private IReferenceLayerManager _referenceLayerManager = referenceLayerManager;
    private readonly ObservableCollection<MapLayerOption> _layerOptions = [];
    /// <summary>
    /// Holds the groups that have been built, in the order record types, offline, online; a
    /// non-empty list means loading has already run.
    /// </summary>
    private readonly List<MapLayerOption> _mapGroups = [];
    private AsyncRelayCommand? _importLayerCommand;

    /// <summary>
    /// The command is created on first access and the same instance is returned afterwards.
    /// </summary>
    public AsyncRelayCommand ImportLayerCommand => _importLayerCommand ??= new AsyncRelayCommand(ImportLayer);

    public ObservableCollection<MapLayerOption> DefaultLayerOptions { get; } = [];
    public ILocations Locations { get; } = locations;

    public ISelectableLayerMapViewModel? Map { get; private set; }

    public ObservableCollection<MapLayerOption> OfflineLayerOptions { get; } = [];

    public ObservableCollection<MapLayerOption> OnlineLayerOptions { get; } = [];

    public ObservableCollection<MapLayerOption> RecordTypeLayerOptions { get; } = [];

    public BaseMapLayerCategoryOption? OnlineLayers { get; private set; }

    public OfflineLayerCategoryOption? OfflineLayers { get; private set; }

    public IDataStorage Storage { get; } = storage;

    public ObservableCollection<MapLayerOption> LayerOptions => _layerOptions;

    public IApplication App { get; } = app;

    ILogger ICascadingSelectionHost.Logger => Logger;

    /// <summary>
    /// This host does nothing when a cascading selection changes, and completes at once.
    /// </summary>
    public Task OnSelectionChanged(CascadingSelectionItem changed, SelectionChangedEventArgs args) =>
        Task.CompletedTask;

    public Task<IRecordTypeLayerOption?> FindMatchingLayerOption(RecordViewModel item) =>
        FindMatchingLayerOption(item.RecordTypeId);

    /// <summary>
    /// Tries the geometry's own RecordTypeId first, then the id of GeoTraitData's Record, then the
    /// RecordTypeTrait's id; a null result from the first lookup falls through to the trait data.
    /// </summary>
    public async Task<IMapLayerOption?> FindMatchingLayerOption(ScreenGeometryViewModel geometry)
    {
        switch (geometry)
        {
            case RecordScreenGeometry recordGeometry:
            {
                if (recordGeometry.RecordTypeId != null)
                {
                    var recordOption = await FindMatchingLayerOption(recordGeometry.RecordTypeId);
                    if (recordOption != null)
                    {
                        return recordOption;
                    }
                }

                if (recordGeometry.GeoTraitData?.Record != null)
                {
                    if (recordGeometry.GeoTraitData.Record?.RecordTypeId != null)
                    {
                        return await FindMatchingLayerOption(recordGeometry.GeoTraitData.Record.RecordTypeId);
                    }

                    if (recordGeometry.GeoTraitData.RecordTypeTrait?.RecordTypeId != null)
                    {
                        return await FindMatchingLayerOption(recordGeometry.GeoTraitData.RecordTypeTrait.RecordTypeId);
                    }
                }
                else if (recordGeometry.GeoTraitData?.Record?.RecordTypeId != null)
                {
                    return await FindMatchingLayerOption(recordGeometry.GeoTraitData.Record.RecordTypeId);
                }
            }
                // Reached when no record type id led to an option, so the failure below is logged.
                break;
            // A label resolves through its parent geometry's record type.
            case RecordLabelGeometry recordLabel:
            {
                return await FindMatchingLayerOption(recordLabel.Parent.RecordTypeId);
            }
            // Active editable vertices never map to a layer option, and they return without
            // logging.
            case ActiveEditableVertexViewModel:
                return null;
        }

        Logger.LogWarning($"Failed to find layer option for {geometry.Name}");
        Logger.LogError(
            $"FindMatchingLayerOption not supported for {geometry.GetType().Name}"
        );
        
        return null;
    }

    /// <summary>
    /// Takes the first record type option whose IsFormMatch accepts the id, then asks that option
    /// for the concrete layer option. Returns null until RecordTypeLayerOptions has been filled on
    /// the UI thread by LoadLayerOptions.
    /// </summary>
    private async Task<IRecordTypeLayerOption?> FindMatchingLayerOption(string? recordTypeId)
    {
        var recordOption = RecordTypeLayerOptions?
            .OfType<IRecordTypeLayerOption>()
            .FirstOrDefault(f => f.IsFormMatch(recordTypeId));
        if (recordOption == null)
            return null;

        return await recordOption.GetLayerOption(recordTypeId);
    }

    public override async Task OnAppeared(MapLayerSelectorMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);
        Map = message.Map;

        // On the main thread the load is moved to the thread pool so it doesn't block the UI.
        // ConfigureAwait(false) means later code may run off the UI thread, so LoadLayerOptions
        // sends collection changes through BeginInvokeOnUI.
        if (App.IsMainThread)
        {
            await Task.Run(LoadLayerOptions).ConfigureAwait(false);
        }
        else
        {
            await LoadLayerOptions().ConfigureAwait(false);
        }
    }

    private async Task ImportLayer()
    {
        // Relies on Map and Message set by OnAppeared; the null-forgiving operators assume the
        // screen has appeared.
        var importLayerMessage = new ImportLayerMessage(Map!, Message!);
        await importLayerMessage.Show();
    }

    /// <summary>
    /// Given to the offline group as a callback; it hides this selector before showing the
    /// reference layer manager for the same map.
    /// </summary>
    private async Task ManageReferenceLayers()
    {
        await Message!.Hide().ConfigureAwait(false);
        var referenceLayersMessage = new ManageReferenceLayersMessage(Map!);
        await referenceLayersMessage.Show().ConfigureAwait(false);
    }

    private async Task LoadLayerOptions()
    {
        // Once groups exist, a later appearance doesn't rebuild them, so they keep the Map they
        // were built with.
        if (_mapGroups.Count > 0)
        {
            return;
        }

        Logger.LogDebug("Loading map selector layer options");
        
        AllRecordTypesLayerOption? recordTypeGroup = null;
        // The record type group is built only when the message doesn't hide record types and the
        // map supports filtering.
        if (Message?.HideRecordTypes != true && Map is IFilterableMapViewModel mapViewModel)
        {
            recordTypeGroup = new AllRecordTypesLayerOption(mapViewModel, this);
            recordTypeGroup.DisposeWith(this);
            _mapGroups.Add(recordTypeGroup);
        }

        OfflineLayers = new OfflineLayerCategoryOption(ManageReferenceLayers, Map!, this, _referenceLayerManager);
        OfflineLayers.DisposeWith(this);
        _mapGroups.Add(OfflineLayers);

        OnlineLayers = new BaseMapLayerCategoryOption(_referenceLayerManager.MapLayerService, Map!, this);
        OnlineLayers.DisposeWith(this);
        _mapGroups.Add(OnlineLayers);

        // Bound collections change only on the UI thread. This work is queued, so the loads below
        // may start before the groups show up in the collections.
        App.BeginInvokeOnUI(() =>
        {
            if (recordTypeGroup != null)
            {
                RecordTypeLayerOptions.Add(recordTypeGroup);
            }

            OfflineLayerOptions.Add(OfflineLayers);
            OnlineLayerOptions.Add(OnlineLayers);
            // LayerOptions gets every group in _mapGroups order.
            DynamicData.ListEx.AddRange(_layerOptions, _mapGroups);
        });

        // All groups load at the same time; a missing record type group is replaced by an
        // already-completed task.
        await Task.WhenAll(
                OfflineLayers.Load(),
                OnlineLayers.Load(),
                recordTypeGroup?.Load() ?? Task.CompletedTask
            )
            .ConfigureAwait(false);
        Logger.LogDebug("Finished layer options load");
    }

    /// <summary>
    /// On an update that includes geospatial trait data, the handler detaches itself first. A later
    /// update therefore doesn't invalidate the search again unless the handler is attached again.
    /// </summary>
    private async void OnStorageDataChanged(object? sender, DataObjectChangedEventArgs e)
    {
        // if type changes, search down version might not include that layer option
        if (
            e.ChangeType == ChangeType.Update
            && e.ChangedTypesInclude<GeoSpatialTraitData>()
        )
        {
            Storage.DataChanged -= OnStorageDataChanged;
            if (Map is ISearchableMapViewModel mapViewModel && mapViewModel.SearchViewModel != null)
            {
                await mapViewModel.SearchViewModel.InvalidateSearch(false).ConfigureAwait(false);
            }
        }
        else
        {
            // Other changes only log their change type and first data type.
            Logger.LogDebug(
                $"Search won't be invalidated because of {e.ChangeType} to {e.DataTypes.FirstOrDefault()}"
            );
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            // Detaches the handler when disposing, covering the case where no geospatial update
            // ever made it remove itself.
            Storage.DataChanged -= OnStorageDataChanged;
        }
    }
}
