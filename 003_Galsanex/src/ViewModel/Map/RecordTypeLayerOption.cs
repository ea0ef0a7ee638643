/*
 * Keeps one map layer in step with one record type filter option, and uses that layer to drive
 * label visibility for map geometry of its record type and of its descendant types. The
 * constructor subscribes to three events on the filter option and copies its current selection.
 * Dispose removes those subscriptions and disposes the children. Children are built lazily:
 * toggling an empty layer runs InvalidateChildren, which rebuilds layer children from the filter
 * option's children and then works out each new record type child's label state from the geometry
 * already on the map. Selection is pushed both ways between layer and filter option, and
 * originators are checked so that a change is not echoed back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map
{
  public class RecordTypeLayerOption : MapLayerWithLabels, IRecordTypeLayerOption, ICascadingSelectionItem
  {
    /// <summary>
    /// The label state starts checked when the filter option is selected, explicitly selected or
    /// implicitly selected. The event handlers are attached before the first selection sync so that
    /// later filter changes reach this layer.
    /// </summary>
    public RecordTypeLayerOption(IFilterableMapViewModel map, ICascadingSelectionHost host, RecordTypeFilterOption recordType)
      : base(map, host, recordType.RecordType.Name, MapLayerType.RecordType, GetInitialLabelState(recordType), recordType.IsSelected)
    {
      RecordTypeFilterOption = recordType;
      Icon = RecordType.GetIcon();
      ShowIcon = true;
      HasLabels = true;
      Color = recordType.Color;
      IsVisible = recordType.IsVisible;
      IsGroup = true;

      RecordTypeFilterOption.IsSelectedChanged += OnFilterOptionSelectionChanged;
      RecordTypeFilterOption.PropertyChanged += RecordTypeFilterOptionPropertyChanged;
      RecordTypeFilterOption.ChildrenChanged += RecordTypeFilterChildrenChanged;
      InvalidateFilterSelection();

      MapViewModel = map;
    }

    public RecordTypeFilterOption RecordTypeFilterOption { get; }
    public IEnumerable<RecordTypeLayerOption> ChildRecordLayers => Children.OfType<RecordTypeLayerOption>();
    public RecordType RecordType => RecordTypeFilterOption.RecordType;
    public IFilterableMapViewModel MapViewModel { get; }
    public ISearchViewModel Search => MapViewModel.SearchViewModel;
    public IProjectStorage Storage => MapViewModel.Storage;

    /// <summary>
    /// Depth-first search of this layer and its record type child layers, comparing Ids only and
    /// without querying storage. Trait children are skipped by the OfType filter in
    /// ChildRecordLayers.
    /// </summary>
    public bool IsFormMatch(string recordTypeId)
    {
      if (RecordType.Id == recordTypeId)
        return true;

      if (Children?.Count > 0)
      {
        foreach (var child in ChildRecordLayers)
        {
          if (child.IsFormMatch(recordTypeId))
            return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Returns the most specific layer for the type, or null if none. A layer whose children were
    /// never built (Children null) asks storage and claims any descendant type, so a type whose own
    /// layer does not exist yet resolves to the nearest built ancestor.
    /// </summary>
    public async Task<IRecordTypeLayerOption> GetLayerOption(string recordTypeId)
    {
      if (RecordType.Id == recordTypeId)
        return this;

      if (Children is null && await Storage.LookupAsync<RecordType>(recordTypeId) is RecordType requestedType && await Storage.IsDescendent(requestedType, RecordType.Id))
        return this;

      if (Children?.Count > 0)
      {
        foreach (var child in ChildRecordLayers)
        {
          if (await child.GetLayerOption(recordTypeId) is IRecordTypeLayerOption match)
            return match;
        }
      }

      return null;
    }

    /// <summary>
    /// Event handlers are removed only on the disposing path. Every entry in Children is disposed,
    /// whatever its type.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (!disposing)
        return;

      RecordTypeFilterOption.IsSelectedChanged -= OnFilterOptionSelectionChanged;
      RecordTypeFilterOption.PropertyChanged -= RecordTypeFilterOptionPropertyChanged;
      RecordTypeFilterOption.ChildrenChanged -= RecordTypeFilterChildrenChanged;

      if (Children is not null)
      {
        foreach (var child in Children)
        {
          child.Dispose();
        }
      }
    }

    /// <summary>
    /// Counts the on-screen geometry that belongs to this layer and how many of those labels are
    /// hidden. ShowLabels becomes true when none are hidden, false when all are hidden, and null
    /// when mixed. For example, 5 included with 2 hidden gives null. Nothing happens while the
    /// layer is invisible or there is no geometry.
    /// </summary>
    public async Task InitializeLabelSelectionState()
    {
      if (MapViewModel?.AllCurrentSearchGeometry is not null && IsVisible)
      {
        // Do initial label show/hide handling
        Logger.LogDebug($"Determing label selection state for {Text}");
        var totalExistingGeometry = 0;
        var totalHidden = 0;
        // A snapshot is taken because the loop awaits storage lookups.
        var screenGeometry = MapViewModel.AllCurrentSearchGeometry.ToList();
        foreach (var geometry in screenGeometry)
        {
          if (geometry is RecordScreenGeometry recordGeometry)
          {
            await CheckGeometryVisibility(geometry, recordGeometry.RecordTypeId);
          }
          else if (geometry is RecordLabelGeometry recordLabelGeometry)
          {
            // A label geometry is classified by the record type of its parent record geometry.
            await CheckGeometryVisibility(geometry, recordLabelGeometry.Parent.RecordTypeId);
          }
        }

        async Task CheckGeometryVisibility(ScreenGeometryViewModel screenGeometry, string recordTypeId)
        {
          var match = RecordType.Id == recordTypeId;
          // An exact type match always counts. Descendant types count only while ShowLabels has a
          // definite value.
          var isIncluded = match || (ShowLabels.HasValue && await Storage.LookupAsync<RecordType>(recordTypeId) is RecordType recordType && await Storage.IsDescendent(recordType, RecordType.Id));

          if (isIncluded)
          {
            // An exact match takes the geometry even from another layer, while a descendant match
            // only takes unassigned geometry, so the most specific layer ends up owning it.
            if (screenGeometry.MapLayer is null || match)
              screenGeometry.MapLayer = this;

            totalExistingGeometry++;
            if (!screenGeometry.IsLabelVisible)
              totalHidden++;
          }
        }

        if (totalExistingGeometry > 0)
        {
          if (totalHidden == 0)
          {
            if (ShowLabels != true)
              await SetShowLabels(true, SelectionChangeSource.Self, this);
          }
          else if (totalHidden >= totalExistingGeometry)
          {
            if (ShowLabels != false)
              await SetShowLabels(false, SelectionChangeSource.Self, this);
          }
          else if (ShowLabels.HasValue)
          {
            await SetShowLabels(null, SelectionChangeSource.Self, this);
          }
          Logger.LogDebug($"{Text} layer label selection state: '{ShowLabels}' total: {totalExistingGeometry} hidden: {totalHidden}");
        }
        else
          Logger.LogDebug($"No existing geometry found for {Text}. Label selection state: '{ShowLabels}'");
      }
    }

    /// <summary>
    /// Only true or false is ever returned, never null.
    /// </summary>
    private static bool? GetInitialLabelState(RecordTypeFilterOption recordType)
    {
      return recordType.IsSelected == true || recordType.IsExplicitSelection || recordType.IsImplicitlySelected
        ? true
        : false;
    }

    private void RecordTypeFilterChildrenChanged(object sender, SimpleAsyncEventArgs e)
    {
      // The rebuild is registered as a handling task on the event args instead of running directly
      // in this synchronous handler.
      e.AddHandlingTask(InvalidateChildren, false);
    }

    private void RecordTypeFilterOptionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // IsVisible is the only property copied over from the filter option.
      if (e.PropertyName.Equals(nameof(RecordTypeFilterOption.IsVisible)))
        IsVisible = RecordTypeFilterOption.IsVisible;
    }

    protected override async Task OnIsToggledChanged()
    {
      // Children are fetched on the first toggle only. The base handler runs afterwards so it sees
      // the rebuilt children.
      if (Children is null || Children.Count == 0)
      {
        var stopwatch = Stopwatch.StartNew();
        await InvalidateChildren();
        Logger.LogDebug($"It took {stopwatch.ElapsedMilliseconds}ms to fetch and initialize '{Text}' layer options");
      }

      await base.OnIsToggledChanged();
    }

    private void OnFilterOptionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      InvalidateFilterSelection(e);
    }

    private async void InvalidateFilterSelection(SelectionChangedEventArgs? e = null)
    {
      // Skipped when the values already agree or when this layer started the change, which stops a
      // loop with OnIsSelectedChanged, since that method pushes selection back to the filter
      // option.
      if (RecordTypeFilterOption.IsSelected != IsSelected && e?.Originator != this)
      {
        Logger.LogDebug($"Explicit filter for {RecordType.Name}. Layer will be shown to be visible");
        // An earlier handler's task is awaited first, and this task is then stored on the args so
        // that later handlers can chain after it.
        if (e?.HandlingTask is not null)
        {
          Logger.LogDebug("Awaiting previous handler");
          await e.HandlingTask;
        }

        // When called from the constructor there are no args, so the filter option itself is the
        // originator.
        var task = SetIsSelected(RecordTypeFilterOption.IsSelected, SelectionChangeSource.External, e?.Originator ?? RecordTypeFilterOption);
        if (e is not null)
          e.HandlingTask = task;

        await task;
      }
    }

    protected override async Task HandleChildIsSelectedChanged(object sender, SelectionChangedEventArgs e)
    {
      // Trait filter options come from the filter option tree, so selection events from traits
      // that belong to a different parent are ignored.
      if (sender is TraitFilterOption traitFilter && traitFilter.Parent != this)
        return;

      await base.HandleChildIsSelectedChanged(sender, e);
    }

    private async Task InvalidateChildren()
    {
      // When the filter option has no children yet, this call only fetches them and builds no
      // layers.
      if (RecordTypeFilterOption.Children is null)
      {
        await RecordTypeFilterOption.FetchChildren();
        return;
      }

      var filterChildren = RecordTypeFilterOption.Children;
      // Only the counts are compared. Equal counts are taken to mean the lists are in sync.
      if (filterChildren.Count == Children?.Count)
      {
        Logger.LogDebug($"Record type list {Text} appears to match the record type filters");
        return;
      }

      Logger.LogDebug($"Synchronizing {Text} children with {filterChildren.Count} filter options");
      var newChildren = Children ?? new();
      // The list is copied before disposing. Only record type layers are disposed here, while
      // trait groups and trait options are added again as the same objects.
      foreach (var oldLayer in newChildren.OfType<RecordTypeLayerOption>().ToList())
        oldLayer.Dispose();
      newChildren.Clear();
      var recordTypeOptions = new List<RecordTypeLayerOption>();
      foreach (var child in filterChildren)
      {
        if (child is RecordTypeFilterOption recordTypeOption)
        {
          var option = new RecordTypeLayerOption(MapViewModel, Host, recordTypeOption);
          recordTypeOptions.Add(option);
          newChildren.Add(option);
        }
        else if (child is TraitFilterGroup traitFilterGroup)
        {
          newChildren.Add(traitFilterGroup);
        }
        else if (child is TraitFilterOption traitFilter)
        {
          newChildren.Add(traitFilter);
        }
        else
        {
          Logger.LogError($"Unsupported child {child.GetType().Name} will not be synchronized with the RecordTypeLayer option");
        }
      }

      Logger.LogDebug($"Updating layer option '{Text}' with {newChildren.Count} children");
      await SetChildren(newChildren);

      // Label state is set up only after SetChildren, so each new child works with its final
      // position in the tree.
      if (recordTypeOptions.Count > 0)
      {
        foreach (var recordTypeOption in recordTypeOptions)
        {
          await recordTypeOption.InitializeLabelSelectionState();
        }
      }
    }

    protected override async Task OnIsSelectedChanged(bool? previous, bool? value, SelectionChangeSource source, CascadingSelectionItem? originator)
    {
      await base.OnIsSelectedChanged(previous, value, source, originator);

      // A mixed (null) state is not pushed to the filter option, and nothing is pushed when the
      // map has no screen geometry.
      if (value == null || Map?.ScreenGeometry is null)
        return;

      await RecordTypeFilterOption.SetIsSelected(value, SelectionChangeSource.External, originator);

      // The filter host is told to re-evaluate only for external changes or for changes this layer
      // started itself. Changes cascading from a parent rely on the filter option's own
      // propagation.
      if (source == SelectionChangeSource.External || originator == this)
      {
        Logger.LogDebug($"Forcing {RecordTypeFilterOption.Text} to invalidate the host after selection on map layer changed to {value}");
        await RecordTypeFilterOption.Host.OnSelectionChanged(RecordTypeFilterOption, new SelectionChangedEventArgs(previous, value, SelectionChangeSource.Self, RecordTypeFilterOption));
      }
    }

    protected internal override async Task SetIsSelected(bool? value, SelectionChangeSource source, CascadingSelectionItem? originator)
    {
      // Selecting the root filter or the all-record-types layer deselects this layer instead of
      // selecting it. For example, when that originator becomes true and value is true, this layer
      // is set to false with Parent as the source.
      if ((originator == RecordTypeFilterOption.Root || originator is AllRecordTypesLayerOption) && originator.IsSelected == true && value == true)
      {
        if (IsSelected != false)
          await base.SetIsSelected(false, SelectionChangeSource.Parent, originator);
      }
      else
      {
        await base.SetIsSelected(value, source, originator);
      }
    }

    protected override async Task OnShowLabelsChanged(bool? previous, bool? value, SelectionChangeSource source, MapLayerWithLabels? originator)
    {
      // The loading indicator is released by the using block on every path, including the early
      // returns.
      using (var loadingIndicator = Map.EnableLoading())
      {
        await base.OnShowLabelsChanged(previous, value, source, originator);
        if (value == null)
          return;

        if (Map?.ScreenGeometry == null)
          return;

        foreach (var geometry in MapViewModel.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>())
        {
          // Geometry of exactly this type always follows the new value. Descendant-type geometry
          // is changed only by leaf layers (no children built), only when its label differs, and
          // its record type is looked up in storage only when the geometry has no loaded data.
          if (geometry.RecordTypeId == RecordType.Id)
            geometry.IsLabelVisible = (bool)value;
          else if ((Children is null || Children.Count == 0) && geometry.IsLabelVisible != (bool)value && (geometry.Data?.RecordType ?? await Storage.LookupAsync<RecordType>(geometry.RecordTypeId)) is RecordType recordType && await Storage.IsDescendent(recordType, RecordType.Id))
            geometry.IsLabelVisible = (bool)value;
        }
      }
    }
  }
}
