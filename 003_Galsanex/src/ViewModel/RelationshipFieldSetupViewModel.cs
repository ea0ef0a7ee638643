using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using System.Windows.Input;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public class RelationshipFieldSetupViewModel : EditControlViewModel
{
    #region fields

    private RecordType? _selectedRecordType;
    private ICommand? _selectFormCommand;
    private bool _hasChanges;
    private readonly string? _originalRecordTypeId;

    #endregion fields

    #region constructors

    /// <summary>
    /// Initialize a new instance of the <see cref="RelationshipFieldSetupViewModel" /> class.
    /// </summary>
    /// <param name="trait" cref="ITraitConfiguration">The trait configuration view model that manages this data view model.</param>
    public RelationshipFieldSetupViewModel(ITraitConfiguration trait)
        : base(trait, StringResources.RelationshipFieldSetup_RelatedRecordType)
    {
        // With nothing selected yet, the screen starts in the error state until a record type is
        // loaded or chosen.
        ErrorMessage = StringResources.RelationshipFieldSetup_SelectRecordType;
        // The record type trait's own link wins; the shared trait's link is the fallback.
        var targetRecordId = RecordTypeTrait.RelatedRecordTypeId ?? RecordTypeTrait.Trait.RelatedRecordTypeId;
        _originalRecordTypeId = targetRecordId;
    }

    public override async Task OnLoadForEdit()
    {
        await base.OnLoadForEdit().ConfigureAwait(false);

        // load all record types, so we can know if one is currently selected and set it.
        if (_originalRecordTypeId is not null)
        {
            // This is a load, not a user edit, so fromProperty is false.
            var rt = await Storage.LookupAsync<RecordType>(_originalRecordTypeId).ConfigureAwait(false);
            SetSelectedForm(rt, fromProperty: false);
        }
    }

    #endregion constructors

    #region commands


    /// <summary>
    /// Gets a command to select a form.
    /// </summary>
    /// <remarks>
    /// The command requires a single argument of type <see cref="RecordType"/>.
    /// </remarks>
    public ICommand SelectFormCommand => _selectFormCommand ??= new AsyncRelayCommand(ShowRecordTypeSelector);

    #endregion commands
    #region properties

    /// <summary>
    /// Gets the icon for the currently  selected form.
    /// </summary>
    public AppIcon SelectedFormIcon => SelectedRecordType?.GetIcon() ?? AppIcon.PlusSquare;

    /// <summary>
    /// Gets the name of the currently selected form.
    /// </summary>
    public string SelectedFormName => SelectedRecordType?.Name ?? StringResources.RelationshipFieldSetup_SelectRelatedRecordType;

    /// <summary>
    /// Gets or sets the selected form.
    /// </summary>
    public RecordType? SelectedRecordType
    {
        get => _selectedRecordType;
        set => SetSelectedForm(value);
    }

    private void SetSelectedForm(RecordType? value, bool fromProperty = true)
    {
        if (SetProperty(ref _selectedRecordType, value))
        {
            OnPropertyChanged(nameof(SelectedFormIcon));
            OnPropertyChanged(nameof(SelectedFormName));
            OnPropertyChanged(nameof(SelectedFormColor));
            if (value is not null)
            {
                ErrorMessage = null;
            }
            else
            {
                ErrorMessage = StringResources.RelationshipFieldSetup_NoRecordTypeSelected;
            }

            // The change is measured against the id loaded at construction; picking the original
            // type again clears it.
            _hasChanges = _originalRecordTypeId != value?.Id;
            var targetRecordId = Trait.RelatedRecordTypeId;
            // When the shared trait already points elsewhere and the edit applies to all forms or
            // to the record type, the selection always counts as a change, even back to the
            // original.
            if (targetRecordId != _originalRecordTypeId // if it has changed and it is from this vm.
                && fromProperty)
            {
                if (Parent.EditMode is TraitEditMode.ApplyToAllForms or TraitEditMode.CurrentFormOnly)
                {
                    // treat as committed ...
                    _hasChanges = true;
                }
            }

            OnPropertyChanged(nameof(HasChanges));
        }
    }

    /// <summary>
    /// Gets the color of the selected form.
    /// </summary>
    public string? SelectedFormColor => SelectedRecordType?.Color;


    #endregion properties

    private async Task ShowRecordTypeSelector()
    {
        // Only root record types are listed, but subsection and generic forms may still be chosen
        // through the options below.
        var recordTypes = await Storage.GetRootRecordTypes();
        IEnumerable<RecordType> rts = recordTypes;
        var msg = new RecordTypeSelectorMessage(rts.ToList(), true)
        {
            AllowGenericFormSelection = true, // this is when we are allowing a generic form that will be set through another trait (record, table, etc...)
            IncludeSubsectionForms = true,
            AllowTemplateEditing = false,
        };

        msg.Hidden += (_, _) =>
        {
            // Closing the selector without a choice keeps the current selection.
            if (msg.Selected is not null)
            {
                SelectedRecordType = msg.Selected;
            }
        };
        await msg.Show();
    }

    public override bool HasChanges => _hasChanges;

    /// <summary>
    /// This assumes a record type has been selected; with none, the null-forgiving access throws.
    /// </summary>
    public override async Task CommitChanges()
    { 
        var mode = await DetermineEditMode(false);
        if (mode == TraitEditMode.ApplyToAllForms)
        {
            // apply to the root trait (trait may be at root, or it may be a child so just change the root.)
            Storage.Logger.LogDebug("Updating root trait {name} from recordType {recordType} since it is a root record type", Trait.Name, Parent.RecordType.Name);
            // When the edit applies to all forms, the shared trait is updated as well as this
            // record type's trait.
            Trait.RelatedRecordTypeId = SelectedRecordType!.Id;
        }

        RecordTypeTrait.RelatedRecordTypeId = SelectedRecordType!.Id;
    }
}
