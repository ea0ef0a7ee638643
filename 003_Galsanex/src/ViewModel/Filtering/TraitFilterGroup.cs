using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.ViewModel.Filtering;

/// <summary>
/// Cascading selection item that contains traits assigned/related to a record type.
/// </summary>
public class TraitFilterGroup : CascadingSelectionItem, IFormFieldFilter
{
  /// <summary>
  /// Header row for one record type's fields. It cannot be selected itself, and its children are
  /// loaded lazily the first time it is toggled.
  /// </summary>
  public TraitFilterGroup(RecordTypeFilterOption parent)
    : base(parent.Host, $"{parent.RecordType.Name} Fields", AppIcon.None)
  {
    RecordTypeFilterOption = parent;

    IsGroup = true;
    Color = "#B0BEC5";
    IsSelectable = false;
  }

  #region Properties

  /// <summary>
  /// Gets all of the <see cref="TraitFilterOption"/> available for a specific
  /// <see cref="RecordTypeFilterOption"/>.
  /// </summary>
  public IEnumerable<TraitFilterOption>? FilterOptions => Children?.OfType<TraitFilterOption>();

  /// <summary>
  /// Gets the data storage for the current project.
  /// </summary>
  public IDataStorage Storage => RecordTypeFilterOption.Storage;

  /// <summary>
  /// Gets the type of record which this group of traits is associated with.
  /// </summary>
  public RecordType RecordType => RecordTypeFilterOption.RecordType;

  /// <summary>
  /// Gets a <see langword="bool"/> indicating whether this group is considered to be "explicitly selected",
  /// meaning that all children are selected.
  /// </summary>
  public override bool IsExplicitSelection => IsSelected == true && Children is not null && Children.All(c => c.IsSelected == true);

  /// <summary>
  /// Gets all of the available <see cref="RecordTypeTrait"/> items that may be represented
  /// by the <see cref="TraitFilterOption"/> items stored in the <see cref="FilterOptions"/> collection.
  /// </summary>
  public ICollection<RecordTypeTrait> Traits { get; private set; }

  public RecordTypeFilterOption RecordTypeFilterOption { get; }

  #endregion Properties

  #region Methods

  /// <summary>
  /// Executes logic that should occur after the <see cref="CascadingSelectionItem.IsToggled"/>
  /// value has been changed.
  /// </summary>
  protected override async Task OnIsToggledChanged()
  {
    // A null Children means the traits were never loaded. Load them once, before the base class
    // expands the group.
    if (Children == null)
      await LoadChildren();

    await base.OnIsToggledChanged();
  }

  /// <summary>
  /// Executes logic that should occur when the <see cref="CascadingSelectionItem.IsSelected"/> property has chagned.
  /// </summary>
  /// <param name="value">The updated state set as the <see cref="IsSelected"/> value.</param>
  /// <param name="source">Indicates the source of the selection change.</param>
  /// <param name="originator">Identifies the item that triggered the action which caused the selection state change.</param>
  /// <remarks>
  /// This method is primarily utilized for tracking parent-child selection state relationships.
  /// </remarks>
  protected internal override async Task SetIsSelected(bool? value, SelectionChangeSource source, CascadingSelectionItem originator)
  {
    // A parent selecting this group is ignored, so checking a record type does not select every
    // field condition under it. Indeterminate is logged but still applied, and deselection always
    // passes through.
    if (source == SelectionChangeSource.Parent)
    {
      if (value is null)
        Logger.LogWarning($"Parent {originator.Text} is setting trait group {Text} selection to indeterminant");
      else if (value.Value)
        return;
    }

    await base.SetIsSelected(value, source, originator);
  }

  public async Task LoadChildren()
  {
    IsBusy = true;

    var filterOptions = await CreateChildren();

    // Hide the group when the record type has no filterable traits, rather than showing an empty
    // header.
    IsVisible = filterOptions.Count != 0;

    await SetChildren(filterOptions);

    IsBusy = false;
  }

  protected internal async Task<ObservableCollection<CascadingSelectionItem>> CreateChildren()
  {
    IReadOnlyCollection<RecordTypeTrait> traits = await Storage.GetRecordTypeTraits(RecordType);

    // Traits keeps every trait of the record type, including hidden and auto-assigned ID ones that
    // get no filter option.
    Traits = traits.ToList();

    var filterOptions = new ObservableCollection<CascadingSelectionItem>();

    foreach (RecordTypeTrait t in Traits)
    {
      // Options are added in the order storage returns the traits.
      if (await IsFilterable(t))
      {
        var filterOption = await TraitFilterOption.Create(RecordTypeFilterOption, t, Storage);
        filterOptions.Add(filterOption);
      }
    }

    return filterOptions;
  }

  /// <summary>
  /// Hidden traits and auto-assigned ID text traits get no filter option.
  /// </summary>
  private Task<bool> IsFilterable(RecordTypeTrait t)
  {
    // ignore AutoAssignedId textboxes
    if (t.Trait.DataType == DataType.String && t.Trait.ValueType == (int)StringValueTypes.ReadonlyText)
      return Task.FromResult(false);

    return Task.FromResult(!t.Hidden);
  }

  /// <summary>
  /// Gets a <see cref="ICollection{T}"/> of <see cref="AppliedTraitFilterOption"/> for the <see cref="FilterOptions"/>.
  /// </summary>
  public ICollection<AppliedTraitFilterOption> GetTraitFilters()
  {
    List<AppliedTraitFilterOption> filters = [];

    if (Children is null)
      return filters;

    // Nested groups are flattened recursively. Children of any other type contribute nothing.
    foreach (CascadingSelectionItem child in Children)
    {
      if (child is TraitFilterOption option)
        filters.AddRange(option.GetTraitFilters());
      else if (child is AppliedTraitFilterOption appliedOption)
        filters.Add(appliedOption);
      else if (child is TraitFilterGroup group)
        filters.AddRange(group.GetTraitFilters());
    }

    return filters;
  }

  #endregion Methods
}
