/*
 * Shows one relationship field of an origin record as a related-data group, whose text summarises
 * how many records are linked, and lets the user add links. The field's relationship metadata
 * decides the flow. New-only fields open a create form. Other fields open a multi-select search
 * over the related record type, which offers to create a record unless only existing records are
 * allowed. Records picked in the search, or saved from the create form, pass through AddLink,
 * which stores the link on the origin record and refreshes the button icon and display text. The
 * search view model is created once, reused, and disposed with this view model.
 */
using Microsoft.Extensions.Logging;
using System.Globalization;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues;

namespace Galsanex.ViewModel;

#nullable disable

public partial class RelatedListViewModel : RelatedDataViewModel, ISearchViewModelParent
{
    /// <summary>
    /// Replaced by the link data that AddLink returns, but only while it is null or empty. Its
    /// count drives the display text and ViewDetails.
    /// </summary>
    LinkTraitData _existingLinks;
    readonly RelationshipMetaData _relationshipMeta;
    string _displayValue;
    SearchViewModel _searchViewModel;
    /// <summary>
    /// Set by AddRelationship. OnSearchResultSelected depends on it, so a search must have been
    /// opened first.
    /// </summary>
    SearchDialogMessage _searchMsg;

    /// <summary>
    /// The group name is the trait's name, or the related type's name when the trait has no name.
    /// No date or renderers are passed, and the view counts as a dialog when a dialog message is
    /// given.
    /// </summary>
    public RelatedListViewModel(RecordViewModel origin, RecordTypeTrait relationField, RecordType relatedRecordType,
        LinkTraitData existingLinks, IProjectStorage storage, ScreenChangeMessage dialogMessage = null)
        : base(relationField.Trait?.Name ?? relatedRecordType.Name, relatedRecordType.GetIcon(), relatedRecordType.Color,
            null, null, dialogMessage != null)
    {
        Origin = origin;
        RelationField = relationField;
        RelatedRecordType = relatedRecordType;
        _existingLinks = existingLinks;
        Storage = storage;
        DialogMessage = dialogMessage;
        _relationshipMeta = relationField.MetaData?.RelationshipMetaData;
        InvalidateRelationshipState();
    }

    public RecordViewModel Origin { get; }
    public RecordType RelatedRecordType { get; }
    public IProjectStorage Storage { get; }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing)
            return;
        _searchViewModel?.Dispose();
    }

    public RecordTypeTrait RelationField { get; }
    public ScreenChangeMessage DialogMessage { get; }

    public override bool CanAddRelationships => true;

    public override string DisplayValue => _displayValue;

    protected void InvalidateRelationshipState()
    {
        // Icon: new-only gives Add, existing-only gives Link, and otherwise AddLink; new-only wins
        // if both flags are set. Text: with 3 links, the plural format is filled with 3; with one
        // link, the singular format is used; with none, a prompt matching the flags is shown.
        var showOnlyExistingRecords = _relationshipMeta?.ExistingRecordsOnly ?? false;
        var showOnlyNewRecords = _relationshipMeta?.NewRecordsOnly ?? false;
        AddButtonIcon = showOnlyNewRecords ? AppIcon.Add : showOnlyExistingRecords ? AppIcon.Link : AppIcon.AddLink;
        if (_existingLinks?.ValuesCount > 0)
            UpdateDisplayValue(string.Format(CultureInfo.CurrentCulture, _existingLinks.ValuesCount == 1
                ? StringResources.Related_LinkedRecordFormat
                : StringResources.Related_LinkedRecordsFormat, _existingLinks.ValuesCount));
        else if (showOnlyExistingRecords)
            UpdateDisplayValue(StringResources.Related_AddLink);
        else if (!showOnlyNewRecords)
            UpdateDisplayValue(StringResources.Related_ClickToAddOrLink);
        else
            UpdateDisplayValue(StringResources.Related_ClickToAdd);
    }

    /// <summary>
    /// Raises the DisplayValue change only when the text actually differs.
    /// </summary>
    void UpdateDisplayValue(string displayText)
    {
        if (_displayValue == displayText)
            return;
        _displayValue = displayText;
        OnPropertyChanged(nameof(DisplayValue));
    }

    /// <summary>
    /// With links, opens the origin record's edit form focused on this relationship field. With
    /// none, goes straight to adding a relationship.
    /// </summary>
    protected override async Task ViewDetails()
    {
        if (_existingLinks?.ValuesCount > 0)
            await new EditRecordMessage(Origin.RecordType, Origin.Record)
            { SelectedTrait = RelationField.Trait }.Show().ConfigureAwait(false);
        else
            await AddRelationship().ConfigureAwait(false);
    }

    /// <summary>
    /// New-only relationships open the create form at once; the others search for existing
    /// records, offering to create one unless the relationship takes existing records only.
    /// </summary>
    protected override async Task AddRelationship()
    {
        if (_relationshipMeta?.NewRecordsOnly == true)
        {
            await ShowCreateNew(RelatedRecordType, RelationField).ConfigureAwait(false);
            return;
        }

        // The search lists the related record type only; a chosen result comes back through
        // OnSearchResultSelected.
        _searchViewModel ??= new SearchViewModel(this, Storage.App, Storage, Storage.Logger);
        // Reset on every call, so the reused search always filters to the related record type.
        _searchViewModel.FilterOptions.AffixedFormFilters = [RelatedRecordType];
        // Passing null as the create callback withholds the create option for existing-only
        // fields.
        _searchMsg = new SearchDialogMessage(_searchViewModel, GroupName,
            _relationshipMeta?.ExistingRecordsOnly != true ? OnCreateNewRequested : null,
            RelationField.Trait)
        {
            Type = ScreenRequestType.MultiSelect
        };

        await _searchMsg.Show().ConfigureAwait(false);
    }

    /// <summary>
    /// Hides the search dialog before opening the create form.
    /// </summary>
    async Task OnCreateNewRequested(SearchDialogMessage arg)
    {
        await arg.Hide();
        await ShowCreateNew(RelatedRecordType, RelationField);
    }

    /// <summary>
    /// Opens a blank form for the related type: as a modal on the mobile platform, and by
    /// navigation elsewhere. When there is an origin, its record is passed as a prepopulated
    /// relationship.
    /// </summary>
    Task ShowCreateNew(RecordType recordType, RecordTypeTrait recordTypeTrait)
    {
        var msg = new EditRecordMessage(recordType, null)
        {
            Type = Storage.App.Platform == ApplicationPlatform.GalsanexMobile
                ? ScreenRequestType.Modal
                : ScreenRequestType.Navigate,
            Animation = AnimationType.DialogFade,
            PrepopulatedRecords = Origin == null ? null :
            [
                new EditRecordMessage.PrepopulatedRelationshipField(Origin.Record, null),
            ],
            OriginRelationshipField = recordTypeTrait,
        };

        msg.Hidden += async delegate(object _, AsyncEventArgs args) 
        {
            // Links only when the form was saved, so closing it without saving adds nothing.
            if (msg.SavedRecord != null)
            {
                await args.HandleAsync(async () => await AddLink(RecordViewModel.Create(msg.SavedRecord, Storage), recordTypeTrait));
            }
        };

        return msg.Show();
    }

    async Task AddLink(RecordViewModel record, RecordTypeTrait recordTypeTrait)
    {
        // AddLink returns null when the record was already linked. In that case neither the cached
        // links nor the display state change.
        var link = await RelatedDataViewModel.AddLink(Origin.Record, recordTypeTrait, Storage, record.Record)
            .ConfigureAwait(false);
        if (link == null)
            return;
        if (_existingLinks == null || _existingLinks.ValuesCount == 0)
            _existingLinks = link;
        InvalidateRelationshipState();
    }

    /// <summary>
    /// Called back by the search for each chosen result. The dialog message handles the selection
    /// and passes the record to AddLink with this relationship field.
    /// </summary>
    public async Task<bool> OnSearchResultSelected(RecordViewModel result)
    {
        return await _searchMsg.HandleSearchResultSelection(result, r => AddLink(r, RelationField));
    }
}
