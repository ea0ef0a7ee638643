using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

public class AllRecordTypesLayerOption : MapLayerWithLabels, IRecordTypeLayerOption
{
  /// <summary>
  /// The option starts visible, toggled and grouped with labels. The filter view model is watched
  /// so that a replaced record type filter group triggers a reload.
  /// </summary>
  public AllRecordTypesLayerOption(IFilterableMapViewModel map, ICascadingSelectionHost host)
    : base(map, host, StringResources.RecordTypes, MapLayerType.RecordType, true)
  {
    HasLabels = true;
    MapViewModel = map;
    IsVisible = true;
    IsToggled = true;
    FilterViewModel.PropertyChanged += OnFilterViewModelPropertyChanged;
    IsGroup = true;
  }

  // When true, this layer option has children that have been loaded and is operational
  private bool _isLoaded;

  // Throttle control is used for re-load of the layer when details in the filter view model change
  // This happens primarily when the synchronization is applied
  private AllRecordTypesFilterOption _recordTypeFilters;
  private Action _throttleReloadAction;
  private Guid? _throttleId;
  /// <summary>
  /// The delegate is cached so that every throttle call passes the same Action instance.
  /// </summary>
  private Action ThrottleReloadAction => _throttleReloadAction ??= Reload;

  public FilterOptionsViewModel FilterViewModel => Search?.FilterOptions;


  public bool IsLoaded
  {
    get => _isLoaded;
    set => SetProperty(ref _isLoaded, value);
  }
  #region IRecordTypeLayerOption

  private AsyncRelayCommand _editRecordTypesCommand;
  public AsyncRelayCommand EditRecordTypesCommand => _editRecordTypesCommand ??= new AsyncRelayCommand(ShowEditRecordTypes);
  public RecordType RecordType => null;

  #endregion

  #region IMapLayerOption
  public IFilterableMapViewModel MapViewModel { get; }

  public ISearchViewModel Search => MapViewModel.SearchViewModel;

  public Galsanex.Model.IProjectStorage Storage => MapViewModel.Storage;
  #endregion

  #region IRecordTypeLayerOption
  /// <summary>
  /// Tests whether the <paramref name="recordTypeId"/> is contained in this layer
  /// </summary>
  /// <param name="recordTypeId"></param>
  /// <returns>Always true</returns>
  public bool IsFormMatch(string recordTypeId)
  {
    return true;
  }

  /// <summary>
  /// Gets the child option that contains the <paramref name="recordTypeId"/>
  /// </summary>
  /// <param name="recordTypeId">Identifies the record type for which to get a layer</param>
  /// <returns>A <see cref="Task"/> with results containing the child option or the parent option if not found in the children.</returns>
  public async Task<IRecordTypeLayerOption> GetLayerOption(string recordTypeId)
  {
    if (Children is null)
    {
       await Load(); 
    }

    if (Children is not null)
    {
      foreach (var child in Children.OfType<IRecordTypeLayerOption>())
      {
        var recordTypeLayer = await child.GetLayerOption(recordTypeId);
        if (recordTypeLayer is not null)
        {
          return recordTypeLayer;
        }
      }
    }

    // Falls back to this group when no child claims the record type, or when the children could
    // not be loaded.
    return this;
  }
  #endregion
  #region MapLayerOption
  /// <summary>
  /// Disposes the layer by removing all children and the parent of children
  /// and unsubscribing any event handlers
  /// </summary>
  /// <param name="disposing"></param>
  protected override void Dispose(bool disposing)
  {
    base.Dispose(disposing);
    if (!disposing)
    {
      return;
    }

    // Event handlers are removed only on explicit disposal. Finalizer-path calls return early.
    FilterViewModel.PropertyChanged -= OnFilterViewModelPropertyChanged;
    UnsubscribeRecordTypeFilter();
  }

  private void OnFilterViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    if(!e.PropertyName.Equals(nameof(FilterOptionsViewModel.RecordTypeFilters)))
    {
      return;
    }

    // Only a replaced filter group triggers a reload. Without a group captured by an earlier Load,
    // nothing has been loaded yet, so a reload would only load early.
    if (ReferenceEquals(_recordTypeFilters, FilterViewModel.RecordTypeFilters) || _recordTypeFilters is null)
    {
      return;
    }

    // Filter changes can arrive in bursts, so reloads are collapsed into one after 500 ms. The
    // throttle id is created once and reused, so later calls replace the pending reload instead of
    // adding more.
    AsyncThrottle.ThrottleInvoke(ThrottleReloadAction, 500, _throttleId ??= Guid.NewGuid());
  }

  /// <summary>
  /// Loads child layer options - this is used to re-load layer options after 
  /// filter option synchronization event
  /// </summary>
  private async void Reload()
  {
    Logger.LogDebug("Executing delayed load after record type filters changed");
    await Load();
    Logger.LogDebug("Finished thottled re-load");
  }

  protected override async Task Click()
  {
    await base.Click();
    if (!IsLoaded)
    {
      Logger.LogDebug("Lazy loading record type group filter options");
      await Load();
    }
  }
  /// <summary>
  /// Change the checked state of the RecordTypeFilters in the search view model
  /// and invalidate the filters
  /// </summary>
  /// <param name="previous"></param>
  /// <param name="value"></param>
  /// <param name="source"></param>
  /// <param name="originator">Identifies the item that changed</param>
  /// <returns></returns>
  protected override async Task OnIsSelectedChanged(bool? previous, bool? value,
      SelectionChangeSource source, CascadingSelectionItem originator)
  {
    await base.OnIsSelectedChanged(previous, value, source, originator);
    // While the group is being built, its new children (each still to read its filter) spread
    // their unset state to it; that is not a selection to push to the filters. Load reads the
    // filters' selection into the group once the children exist.
    if (!IsLoaded && source == SelectionChangeSource.Child)
    {
      return;
    }

    if (value is null)
    {
      // This assumes Load has already captured the filter group. Before that, a null selection
      // would dereference a null field.
      if (_recordTypeFilters.IsSelected is true)
      {
        Logger.LogDebug($"Synchronizing null selection state from layer option to filter option because {source} {originator.Text} changed to {originator.IsSelected}");
        await _recordTypeFilters.SetIsSelected(null, SelectionChangeSource.External, originator);
      }
    }

    else
    {
      // Changes that did not start here are pushed to the filter group with the filter group as
      // originator. Its selection handler then sees no originator of this option and runs the
      // invalidation.
      if (source is not SelectionChangeSource.Self || originator != this)
      {
        if (_recordTypeFilters is null)
        {
          Logger.LogError("Failed to synchronize all record types layer visibility with filter group"); 
        } 
        else
        {
          Logger.LogDebug($"Forcing filter invalidation after record type group layer selection changed to {value} because {source} {originator.Text} changed to {originator.IsSelected}");
          await _recordTypeFilters.SetIsSelected(value, SelectionChangeSource.Self, _recordTypeFilters);
        }
      }

      else if (value == false && _recordTypeFilters?.IsSelected is true)
      {
        // A self-initiated deselect is reverted while the filter group is still fully selected, so
        // the layer cannot be hidden apart from its filters.
        await SetIsSelected(true, SelectionChangeSource.Self, this);
      }
    }
  }
  /// <summary>
  /// Sets all labels visible or not visible
  /// </summary>
  /// <param name="previous"></param>
  /// <param name="value"></param>
  /// <param name="source"></param>
  /// <param name="originator">Identifies the item that changed</param>
  /// <returns>A <see cref="Task"/></returns>
  protected override async Task OnShowLabelsChanged(bool? previous, bool? value,
      SelectionChangeSource source, MapLayerWithLabels originator)
  {
    using var _ = MapViewModel.EnableLoading();
    await base.OnShowLabelsChanged(previous, value, source, originator);
    // Labels are toggled only for a definite value and a loaded layer with screen geometry. A null
    // value means the children are mixed.
    if (value is not null
        && MapViewModel.ScreenGeometry is not null
        && IsLoaded)
    {
      Logger.LogDebug($"Toggle all labels to {value} because of {source} {originator?.Text}");
      foreach (var geometry in MapViewModel.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>())
      {
        geometry.IsLabelVisible = value.Value;
      }
    }
  }
  /// <summary>
  /// Creates the layer options for each <see cref="RecordType"/>
  /// </summary>
  /// <returns></returns>
  public async Task Load()
  {
    if(IsLoaded)
    {
      Logger.LogInformation("Record Type layer group was loaded previously");
    } else
    {
      Logger.LogDebug("Loading AllRecordTypesLayerOption");
    }

    // The old group is unsubscribed before the field is replaced, so a reload never leaves
    // handlers on a group that was swapped out.
    UnsubscribeRecordTypeFilter();
    _recordTypeFilters = FilterViewModel.RecordTypeFilters;

    if (_recordTypeFilters is null)
    {
      Logger.LogInformation("All Record type filters not yet loaded");
      await FilterViewModel.LoadFilterOptions();
      _recordTypeFilters = FilterViewModel.RecordTypeFilters;
      if(_recordTypeFilters is null)
      {
        Logger.LogError("Failed to load record type filters required to load layer options");
        return;
      }
    }
    _recordTypeFilters.IsSelectedChanged += OnRecordTypeFilterSelectionChanged;
    _recordTypeFilters.ChildrenChanged += OnRecordTypeFilterChildrenChanged;
    // The children collection is bound to the UI, so it is rebuilt on the UI thread.
    await App.InvokeOnUIAsync(LoadChildren);
    // Done after the children exist, so the selection pulled from the filters can cascade to them.
    await InvalidateRecordTypeFilters();

    // The flag is set last, which keeps child label changes ignored while the children are being
    // created.
    IsLoaded = true;
    Logger.LogDebug("Loaded record type layer group");
  }

  /// <summary>
  /// Loads <see cref="RecordTypeLayerOption"/>s into <see cref="MapLayerWithLabels.Children"/>
  /// which will be played back immediately in the UI
  /// </summary>
  /// <returns></returns>
  private async Task LoadChildren()
  {
    var children = Children ?? [];
    if (children.Count > 0)
    {
      Logger.LogDebug("Clearing Record type group to re-load");
      foreach (var child in children.ToArray())
      {
        child.Dispose();
      }
      // Disposing a child can replace or clear the parent's collection. The collection is cleared
      // only if it is still the one held here.
      if (ReferenceEquals(Children, children))
      {
        await App.InvokeOnUIAsync(() => Children.Clear());
      }
    }

    if (_recordTypeFilters.Children is null)
    {
      Logger.LogInformation("Filter options need to be loaded before RecordType layer group can function");
      await _recordTypeFilters.Load();
    }

    var filterOptions = _recordTypeFilters.RecordTypeFilterOptions.ToArray();
    // Labels are first reset to the indeterminate state. Each child then sets up its own label
    // state from its filter.
    await SetShowLabels(null, SelectionChangeSource.Self, this);
    foreach (var f in filterOptions)
    {
      var child = new RecordTypeLayerOption(MapViewModel, Host, f);
      await child.InitializeLabelSelectionState();
      children.Add(child);
    }

    // On the first load, the new list is installed here. On a reload, the children were added
    // straight into the existing collection.
    if (Children is null)
    {
      await SetChildren(children);
    }

  }

  protected override Task HandleChildShowLabelsChanged(object sender, SelectionChangedEventArgs e)
  {
    // Child label events raised while the group is being built are ignored, so they cannot
    // recompute the group's label state halfway through.
    if (!IsLoaded)
    {
      return Task.CompletedTask;
    }

    return base.HandleChildShowLabelsChanged(sender, e);
  }

  private void UnsubscribeRecordTypeFilter()
  {
    if (_recordTypeFilters is null)
    {
      return;
    }
    _recordTypeFilters.IsSelectedChanged -= OnRecordTypeFilterSelectionChanged;
    _recordTypeFilters.ChildrenChanged -= OnRecordTypeFilterChildrenChanged;
  }

  private void OnRecordTypeFilterChildrenChanged(object sender, Galsanex.Storage.SimpleAsyncEventArgs e)
  {
    Logger.LogInformation("Reloading layer options after record type filters changed");
    // The reload is attached to the event so the sender can await it. The false argument is passed
    // through as it stands.
    e.AddHandlingTask(Load, false);
  }

  private async Task InvalidateRecordTypeFilters(SelectionChangedEventArgs args = null)
  {
    if (_recordTypeFilters is null)
    {
      Logger.LogWarning("No record type filter group to synchronize with");
      return;
    }
    if (_recordTypeFilters.IsSelected != IsSelected)
    {
      Logger.LogInformation($"Synchronizing record type group layer {Text} {IsSelected} with the record type filter option {_recordTypeFilters.IsSelected}");
      await SetIsSelected(_recordTypeFilters.IsSelected, SelectionChangeSource.External, args?.Originator ?? _recordTypeFilters);
    }
  }

  private async void OnRecordTypeFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // This handles echoes of changes this option pushed to the filter group, and stops the two
    // from updating each other back and forth.
    if (ReferenceEquals(e.Originator, this))
    {
      Logger.LogDebug($"Suppressing filter synchronization {Text} because the change was initiated by this item");
      return;
    }

    // Any handling task already attached by another subscriber is awaited first, so
    // synchronization runs after it and the event carries this task on completion.
    if (e.HandlingTask is not null)
    {
      await e.HandlingTask;
    }

    e.HandlingTask = InvalidateRecordTypeFilters(e);
    await e.HandlingTask;
  }
  #endregion

  private async Task ShowEditRecordTypes()
  {
    if (_recordTypeFilters is null)
    {
      await Load();
      if (_recordTypeFilters is null)
      {
        return;
      }
    }
    if (Host is MapLayerSelectorViewModel layerSelector)
    {
      await layerSelector.Message.Hide().ConfigureAwait(false);
    }
    else if (MapViewModel.LayerSelectorMessage is not null)
    {
      await MapViewModel.LayerSelectorMessage.Hide().ConfigureAwait(false);
    }
    else
    {
      Logger.LogError("Failed to hide Layer selector view");
    }

    // This assumes the filter group was captured by Load.
    var recordTypes = _recordTypeFilters.RecordTypeFilterOptions.Select(f => f.RecordType).ToArray();
    var selectorMessage = new RecordTypeSelectorMessage(recordTypes, false)
    {
      IsTemplateEditModeRequested = true,
      AllowTemplateEditing = true
    };
    await selectorMessage.Show().ConfigureAwait(false);
  }
}
