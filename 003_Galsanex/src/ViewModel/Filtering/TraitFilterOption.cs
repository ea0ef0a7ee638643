using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using static Galsanex.Properties.StringResources;

namespace Galsanex.ViewModel.Filtering;

/// <summary>
/// Data model representation of a trait that may be included in a template
/// for a specific record type.
/// </summary>
public partial class TraitFilterOption : CascadingSelectionItem, IEditableTraitFilter
{
  private RecordType? _relatedRecordType;

  /// <summary>
  /// Initializes an instance of the <see cref="TraitFilterOption"/> class.
  /// </summary>
  /// <param name="recordTypeFilterOption">The <see cref="RecordTypeFilterOption"/> that the <paramref name="trait"/> is related to.</param>
  /// <param name="trait">The <see cref="RecordTypeTrait"/> that an editable filter option is being generated for.</param>
  /// <param name="storage">The <see cref="IDataStorage"/> used for the current project.</param>
  /// <remarks>
  /// Please use the async <see cref="Create"/> method when instantiating this class.
  /// </remarks>
  public static async Task<TraitFilterOption> Create(RecordTypeFilterOption recordTypeFilterOption, RecordTypeTrait trait, IDataStorage storage)
  {
    // The constructed option is not usable until Load has finished, which is why callers go
    // through Create.
    var option = new TraitFilterOption(recordTypeFilterOption, trait, storage, null);
    await option.Load();

    return option;
  }

  /// <summary>
  /// An option for one field of the record type. The option for a relationship field's own
  /// conditions is made with <paramref name="relationshipOwner"/>, the relationship option that
  /// holds it.
  /// </summary>
  protected TraitFilterOption(RecordTypeFilterOption recordTypeFilterOption, RecordTypeTrait trait, IDataStorage storage, TraitFilterOption? relationshipOwner)
    : base(recordTypeFilterOption.Host, trait.GetTraitName() ?? trait.Trait.Name, trait.Trait.GetIcon() ?? AppIcon.None)
  {
    RecordTypeFilterOption = recordTypeFilterOption;
    RecordTypeTrait = trait;
    RecordType = recordTypeFilterOption.RecordType;
    Storage = storage;
    _relationshipOwner = relationshipOwner;
    // An option becomes selectable once it holds applied conditions (see ApplyFilters).
    IsSelectable = false;
  }

  private readonly TraitFilterOption? _relationshipOwner;

  /// <summary>
  /// A relationship field becomes a group of two children: the option for conditions on the
  /// relationship itself (RelationshipTraitFilter) and the fields of the related record type
  /// (NestedRelation). Other fields, and the relationship's own condition option, stay leaves.
  /// </summary>
  private async Task Load()
  {
    if (Trait.DataType != DataType.Link || _relationshipOwner is not null)
      return;

    var relatedRecordTypeId = RecordTypeTrait.GetRelationshipRecordTypeId();
    if (relatedRecordTypeId is null)
      return;

    _relatedRecordType = await Storage.LookupAsync<RecordType>(relatedRecordTypeId).ConfigureAwait(false);
    if (_relatedRecordType is null)
      return;

    RelationshipTraitFilter = new TraitFilterOption(RecordTypeFilterOption, RecordTypeTrait, Storage, this);
    NestedRelation = (NestedRecordTypeFilterOption)await RecordTypeFilterOption.Create(
      _relatedRecordType, Storage, RecordTypeFilterOption.Root, null, this).ConfigureAwait(false);
    Color = InactiveColor;
    IsGroup = true;
    await SetChildren(new ObservableCollection<CascadingSelectionItem> { RelationshipTraitFilter, NestedRelation }).ConfigureAwait(false);
  }

  #region Properties

  public RecordTypeFilterOption RecordTypeFilterOption { get; }

  /// <inheritdoc cref="RecordTypeTrait.Trait"/>
  public Trait Trait => RecordTypeTrait.Trait;

  public NestedRecordTypeFilterOption? NestedRelation { get; private set; }

  public TraitFilterOption? RelationshipTraitFilter { get; private set; }

  public IEnumerable<AppliedTraitFilterOption>? AppliedFilterOptions => Children?.OfType<AppliedTraitFilterOption>();

  public RecordTypeTrait RecordTypeTrait { get; }

  public RecordType RecordType { get; }

  #endregion Properties

  #region Methods

  public async Task ApplyFilters(params TraitFilter[] filters)
  {
    // For nested record types, each filter and its nested filters get the nested option's
    // relational path. This overwrites any path they already had.
    if (RecordTypeFilterOption is NestedRecordTypeFilterOption nestedOption)
    {
      foreach (TraitFilter filter in filters)
      {
        filter.RelationalPath = nestedOption.GetRelationalPath();
        if (filter.NestedFilters != null)
        {
          foreach (TraitFilter nested in filter.NestedFilters)
          {
            nested.RelationalPath = filter.RelationalPath;
          }
        }
      }
    }

    // A filter counts as active unless IsActive is explicitly false, so null is treated as active.
    var newFilters = filters.Select(f => new AppliedTraitFilterOption(this, f, f.IsActive != false)).ToList<CascadingSelectionItem>();

    // Selection goes back to indeterminate so it is recomputed from the children once the new
    // filters are added.
    if (IsSelected.HasValue)
      await SetIsSelected(null, SelectionChangeSource.Self, this);

    // New filters are appended after the existing children, and nothing already present is
    // replaced.
    if (Children is not null)
    {
      var existing = Children.ToList();
      existing.AddRange(newFilters);
      await SetChildren(new ObservableCollection<CascadingSelectionItem>(existing));
    }
    else
      await SetChildren(new ObservableCollection<CascadingSelectionItem>(newFilters));

    // Expand only when something was added. An empty call leaves the toggled state unchanged.
    if (newFilters.Count > 0)
      IsToggled = true;
  }

  public async Task ClearAppliedFilters()
  {
    if (Children is null)
      return;

    // Iterate over a copy, because removing from Children while enumerating it would throw.
    // Children that are not applied filters stay.
    foreach (AppliedTraitFilterOption option in Children.OfType<AppliedTraitFilterOption>().ToArray())
    {
      Children.Remove(option);
    }
    
    // Force de-select all children
    if (IsSelected != false)
      await SetIsSelected(false, SelectionChangeSource.Self, this);

    // With no applied conditions left, the option can no longer be selected directly.
    IsSelectable = false;
  }

  public IDataStorage Storage { get; }

  /// <inheritdoc />
  protected override async Task Click()
  {
    // With children present, clicking behaves like any other item. Otherwise the condition editor
    // opens.
    if (Children?.Count > 0)
    {
      await base.Click().ConfigureAwait(false);
      return;
    }

    // rare case that we did not end up loading any conditions
    var editor = new TraitFilterEditorMessage(RecordTypeTrait, RecordTypeFilterOption);
    await editor.Show().ConfigureAwait(false);
  }

  protected override Task OnCascadeChildSelectionState(bool value, CascadingSelectionItem originator, CascadingSelectionItem child)
  {
    // Only selecting is kept from cascading to sibling conditions. Deselecting still cascades.
    if (child is AppliedTraitFilterOption)
    {
      // trait filters within a trait should not cascade selection state
      // otherwise setting one option to "selected" will de-select sibling condition filters
      if (value)
        return Task.CompletedTask;
    }

    return base.OnCascadeChildSelectionState(value, originator, child);
  }

  /// <summary>
  /// Gets a <see cref="ICollection{T}"/> of <see cref="AppliedTraitFilterOption"/>.
  /// </summary>
  public ICollection<AppliedTraitFilterOption> GetTraitFilters()
  {
    List<AppliedTraitFilterOption> filters = [];

    if (Children is null)
      return filters;

    // Children was checked for null above, so AppliedFilterOptions is non-null here.
    foreach (AppliedTraitFilterOption option in AppliedFilterOptions!)
    {
      filters.Add(option);
    }

    return filters;
  }

  #endregion Methods

  public static string InactiveColor = "#999999";

  /// <inheritdoc />
  protected override Task OnAddChild(CascadingSelectionItem child)
  {
    // temporarily connected to relationship-based trait option only
    if (child.IsSelected.HasValue && _relatedRecordType is not null)
      Color = child.IsSelected == true ? _relatedRecordType.Color : InactiveColor;

    return base.OnAddChild(child);
  }

  /// <inheritdoc />
  protected override Task HandleChildIsSelectedChanged(object? sender, SelectionChangedEventArgs e)
  {
    if (_relatedRecordType is not null)
      Color = e.NewValue == true ? _relatedRecordType.Color : InactiveColor;

    return base.HandleChildIsSelectedChanged(sender, e);
  }

  public async Task InvalidateNestedFilterState(SelectionChangedEventArgs e)
  {
    if (_relatedRecordType is not null)
    {
      // Active when any child has a selected item. An active relationship also selects the owning
      // record type, if that type is selectable, using the event's source and originator.
      bool isActive = Children?.Any(c => c.GetSelectedItems()?.Any() == true) == true;

      Color = isActive ? _relatedRecordType.Color : InactiveColor;
      
      if (isActive && RecordTypeFilterOption.IsSelected != true && RecordTypeFilterOption.IsSelectable)
        await RecordTypeFilterOption.SetIsSelected(true, e.ChangeSource, e.Originator);
    }
  }
}
