/*
 * Abstract base for a group of related-record rows. It holds the bindable state its subclasses
 * share: group name, icon, color, date, trait renderers, and the add and delete flags. Property
 * setters go through SetProperty, which raises change notifications. The two commands are created
 * on first access, and AddRelationshipCommand is enabled by the subclass's CanAddRelationships.
 * Subclasses supply DisplayValue, ViewDetails and AddRelationship. The static AddLink appends a
 * target record to a source record's link field, reading the stored copy of the source first and
 * saving the result back through storage.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel.TraitDataValues;

namespace Galsanex.ViewModel;

#nullable disable

public abstract partial class RelatedDataViewModel : ViewModelBase
{
    bool _isVisible = true;
    /// <summary>
    /// Null means ShowAddButton follows CanAddRelationships. A value set by a subclass overrides
    /// that.
    /// </summary>
    bool? _showAddButton;
    AppIcon _addButtonIcon = AppIcon.Add;
    string _relatedDate;
    string _color;
    string _groupName;
    AsyncRelayCommand _viewDetailsCommand;
    AsyncRelayCommand _addRelationshipCommand;
    bool _canDelete;

    /// <summary>
    /// A null color becomes #EEEEEE and a null renderer list becomes empty. Every renderer is tied
    /// to this view model's disposal through DisposeWith.
    /// </summary>
    protected RelatedDataViewModel(string groupName, AppIcon icon, string color, string relationshipDate,
        IEnumerable<ITraitDataRenderer> recordData, bool isDialog)
    {
        GroupName = groupName;
        Icon = icon;
        Color = color ?? "#EEEEEE";
        DisplayRelatedDate = relationshipDate;
        RecordData = recordData?.ToList() ?? [];
        IsDialog = isDialog;

        foreach (var renderer in RecordData)
            renderer.DisposeWith(this);
    }

    public IEnumerable<ITraitDataRenderer> RecordData { get; }

    public bool IsDialog { get; }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public string DisplayRelatedDate
    {
        get => _relatedDate;
        protected set => SetProperty(ref _relatedDate, value);
    }

    public string Color
    {
        get => _color;
        set => SetProperty(ref _color, value);
    }

    public AppIcon Icon { get; }

    public string GroupName
    {
        get => _groupName;
        set => SetProperty(ref _groupName, value);
    }

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public AsyncRelayCommand ViewDetailsCommand => _viewDetailsCommand ??= new AsyncRelayCommand(ViewDetails);

    public bool ShowAddButton
    {
        get => _showAddButton ?? CanAddRelationships;
        protected set => SetProperty(ref _showAddButton, value);
    }

    public AsyncRelayCommand AddRelationshipCommand => _addRelationshipCommand ??=
        new AsyncRelayCommand(AddRelationship, CanAddRelationship);

    public abstract bool CanAddRelationships { get; }

    public abstract string DisplayValue { get; }

    public bool ShowGroupName
    {
        get
        {
            // Hidden when the group name equals the display text. For example, GroupName "Notes"
            // with DisplayValue "Notes" gives false.
            if (GroupName == DisplayValue) return false;
            return true;
        }
    }

    public virtual bool ShowRecordData => true;

    public bool CanDelete
    {
        // True when set explicitly, or when DeleteCommand can currently execute with a null
        // parameter. With no DeleteCommand, only the explicit flag counts.
        get => _canDelete || (DeleteCommand?.CanExecute(null) ?? false);
        set => SetProperty(ref _canDelete, value);
    }

    public ICommand? DeleteCommand { get; set; }

    /// <summary>
    /// False only when every condition holds: the group name is shown, the display text contains
    /// it, deleting is allowed, adding is not, and the renderers exist. Example: GroupName "Notes",
    /// DisplayValue "Notes (2)", CanDelete true and CanAddRelationships false. ShowGroupName is
    /// true because the texts differ, Contains is true, so the display value is hidden.
    /// </summary>
    public bool ShowDisplayValue
    {
        // ReSharper disable once ArrangeRedundantParentheses
        get => !(ShowGroupName && DisplayValue != null && GroupName != null && DisplayValue.Contains(GroupName) && CanDelete && !CanAddRelationships && RecordData != null);
    }

    public AppIcon AddButtonIcon
    {
        get => _addButtonIcon;
        set => SetProperty(ref _addButtonIcon, value);
    }

    /// <summary>
    /// Serves as the CanExecute predicate of AddRelationshipCommand.
    /// </summary>
    protected bool CanAddRelationship()
    {
        return CanAddRelationships;
    }

    protected abstract Task ViewDetails();

    protected abstract Task AddRelationship();

    /// <summary>
    /// Links <paramref name="target"/> through the relationship field that <paramref name="source"/>
    /// holds and saves the source. Returns the field's links, or null when the target was already
    /// linked.
    /// </summary>
    public static async Task<LinkTraitData> AddLink(Record source, RecordTypeTrait relationshipField, IProjectStorage storage, Record target)
    {
        // The stored record: a link added just before (several picked in one search) is already in it.
        source = await storage.LookupAsync<Record>(source.Id).ConfigureAwait(false) ?? source;
        var traitData = await source.FetchTraitData().ConfigureAwait(false);
        // A missing field and a non-link value both count as having no existing links.
        var existing = traitData.TryGetValue(relationshipField, out var data) ? data as LinkTraitData : null;
        var targets = new List<Record>();
        if (existing is not null)
        {
            await foreach (var linked in existing.GetTargetRecords().ConfigureAwait(false))
            {
                // Returns before any update, so a target that is already linked is never stored
                // twice and the source is not saved.
                if (linked.Id == target.Id)
                    return null;
                targets.Add(linked);
            }
        }

        targets.Add(target);
        // Keeps the existing data's Id, or null when there was none. Example: existing links [A,
        // B] plus target C are saved as [A, B, C].
        var links = new LinkTraitData(relationshipField.Trait, existing?.Id, targets.ToArray());
        await storage.Update(source.With(relationshipField, links)).ConfigureAwait(false);
        return links;
    }
}
