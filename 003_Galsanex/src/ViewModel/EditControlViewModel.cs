/*
 * Serves as the base class for the controls on a trait configuration screen, and supplies the
 * factory that picks which controls a trait gets. Each control reaches the trait, its record-type
 * link and the storage through the parent ITraitConfiguration rather than holding copies.
 * ErrorMessage drives IsValid, and each IsValid assignment asks the parent to re-evaluate its
 * commands. Load switches on the trait's data type and then on its value type. For some value
 * types it also narrows the parent screen's selectable value types. Subclasses override the
 * lifecycle hooks and call DetermineEditMode to choose between saving on the shared trait or on
 * the current form.
 */
using System.Reflection.Metadata;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.ViewModel;

public abstract class EditControlViewModel : ViewModelBase
{
    /// <summary>
    /// Trait and RecordTypeTrait below read through Parent on every access.
    /// </summary>
    public ITraitConfiguration Parent { get; }
    public MutableRecordTypeTrait RecordTypeTrait => Parent.RecordTypeTrait;
    public MutableTrait Trait => Parent.Trait;
    public string Header { get; set; }
    public abstract bool HasChanges { get; }

    private bool _isValid = true;
    private string? _errorMessage;
    private string? _headerSubText;

    public bool IsValid
    {
        get => _isValid;
        // Calls InvalidateCommands even when the value is unchanged, so that commands always
        // re-evaluate.
        set
        {
            if (SetProperty(ref _isValid, value))
                OnPropertyChanged(nameof(IsValid));
            Parent?.InvalidateCommands();
        }
    }
    
    public ITemplateStorage Storage => Parent.Storage;

    public string? ErrorMessage
    {
        get => _errorMessage;
        // A null message makes the control valid and any text, even an empty string, makes it
        // invalid. Setting "Required" therefore sets IsValid to false.
        set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(ErrorMessage));
            IsValid = _errorMessage is null;
        }
    }


    public string? HeaderSubText
    {
        get => _headerSubText;
        set => SetProperty(ref _headerSubText, value);
    }

    /// <summary>
    /// The logger comes from the parent's storage, so the parent must be non-null here.
    /// </summary>
    protected EditControlViewModel(ITraitConfiguration parent, string header) : base(parent.Storage.Logger)
    {
        Parent = parent;
        Header = header;
    }

    /// <summary>
    /// A missing ValueType becomes the enum's zero value before the cast. A null result means the
    /// trait gets no edit controls, and an unlisted data type throws.
    /// </summary>
    public static ICollection<EditControlViewModel>? Load(ITraitConfiguration recordTrait) =>
        recordTrait.Trait.DataType switch
        {
            DataType.String => Load((StringValueTypes)recordTrait.Trait.ValueType.GetValueOrDefault(), recordTrait),
            DataType.Number => Load((NumberValueTypes)recordTrait.Trait.ValueType.GetValueOrDefault(), recordTrait),
            DataType.Decimal => Load((DecimalValueTypes)recordTrait.Trait.ValueType.GetValueOrDefault(), recordTrait),
            DataType.Bool => Load((BoolValueTypes)recordTrait.Trait.ValueType.GetValueOrDefault(), recordTrait),
            DataType.DateTime => Load((DateTimeValueTypes)recordTrait.Trait.ValueType.GetValueOrDefault(), recordTrait),
            DataType.Logic => Load((LogicValueTypes)recordTrait.Trait.ValueType.GetValueOrDefault(), recordTrait),
            DataType.Link => Load((LinkValueTypes)recordTrait.Trait.ValueType.GetValueOrDefault(), recordTrait),
            DataType.Blob => Load((BlobValueTypes)recordTrait.Trait.ValueType.GetValueOrDefault(), recordTrait),
            DataType.GeoSpatial => Load((GeoSpatialValueTypes)recordTrait.Trait.ValueType.GetValueOrDefault(), recordTrait),
            DataType.Attachment => Load((AttachmentValueTypes)recordTrait.Trait.ValueType.GetValueOrDefault(), recordTrait),
            _ => throw new ArgumentOutOfRangeException()
        };

    /// <summary>
    /// Blob traits get no controls, and neither do attachment, geospatial or logic traits below.
    /// </summary>
    private static ICollection<EditControlViewModel>? Load(BlobValueTypes type, ITraitConfiguration trait)
    {
        return null;
    }

    private static ICollection<EditControlViewModel>? Load(AttachmentValueTypes type, ITraitConfiguration trait)
    {
        return null;
    }

    private static ICollection<EditControlViewModel>? Load(GeoSpatialValueTypes type, ITraitConfiguration trait)
    {
        return null;
    }

    private static ICollection<EditControlViewModel>? Load(LinkValueTypes type, ITraitConfiguration trait)
    {
        var options = new List<EditControlViewModel> { new RelationshipFieldSetupViewModel(trait), new RelationshipFieldOptionsViewModel(trait) };
        LinkValueTypes[]? selectableTypes = null;
        switch (type)
        {
            case LinkValueTypes.AssociatedParent:
                // An associated parent may be switched to an associated child. Child traits get no
                // selectable types because the array stays null.
                selectableTypes = [LinkValueTypes.AssociatedParent, LinkValueTypes.AssociatedChild];
                break;
            case LinkValueTypes.AssociatedChild:
                break;
            case LinkValueTypes.AssociatedSibling:
            case LinkValueTypes.AssociatedLookup:
                // Sibling and lookup links keep only the setup control.
                options.RemoveAt(1);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }

        // The narrowed type list applies only when the parent is an EditTraitScreenViewModel.
        if (selectableTypes != null && trait is EditTraitScreenViewModel et)
            et.SelectableValueTypes = selectableTypes.Cast<int>().ToList();

        return options;
    }

    private static ICollection<EditControlViewModel>? Load(LogicValueTypes type, ITraitConfiguration trait)
    {
        return null;
    }

    private static ICollection<EditControlViewModel>? Load(DateTimeValueTypes type, ITraitConfiguration trait)
    {
        // Only Date and DateAndTime get the date control, and each of them may be switched to the
        // other; other date-time types get none.
        if (type is DateTimeValueTypes.Date or DateTimeValueTypes.DateAndTime)
        {
            if(trait is EditTraitScreenViewModel et)
                et.SelectableValueTypes = new[] { (int) DateTimeValueTypes.Date, (int) DateTimeValueTypes.DateAndTime };

            return [new DateTraitMetaDataOptionsControl(trait)];
        }
        
        return null;
    }

    private static ICollection<EditControlViewModel>? Load(BoolValueTypes type, ITraitConfiguration trait)
    {
        // The false option comes before the true one, and the value type is not consulted.
        var list = new List<EditControlViewModel>
        {
            new BooleanOptionControl(false, trait),
            new BooleanOptionControl(true, trait)
        };

        return list;
    }

    private static ICollection<EditControlViewModel>? Load(DecimalValueTypes type, ITraitConfiguration trait)
    {
        var list = new List<EditControlViewModel>
        {
            new DecimalMetaDataControl(NumericMetaDataBase.MetaType.Min, trait),
            new DecimalMetaDataControl(NumericMetaDataBase.MetaType.Max, trait)
        };
        return list;
    }

    private static ICollection<EditControlViewModel>? Load(NumberValueTypes type, ITraitConfiguration trait)
    {
        var list = new List<EditControlViewModel>
        {
            new NumericMetaDataControl(NumericMetaDataBase.MetaType.Min, trait),
            new NumericMetaDataControl(NumericMetaDataBase.MetaType.Max, trait)
        };

        // Sequence numbers get no controls even though the min and max list is built, and unknown
        // number types throw.
        return type switch
        {
            NumberValueTypes.Sequence => null,
            NumberValueTypes.Default or NumberValueTypes.List
                or NumberValueTypes.Rating or NumberValueTypes.Slider => list,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    private static ICollection<EditControlViewModel>? Load(StringValueTypes type, ITraitConfiguration trait)
    {
        var list = new List<EditControlViewModel>();

        switch (type)
        {
            case StringValueTypes.Default:
                // The empty strategy list leaves only the "on new" entry selectable in
                // DefaultValueMetaDataOptions. NumericText below gets the same control.
                list.Add(new DefaultValueMetaDataOptions(trait, []));
                return list;
            case StringValueTypes.PickList:
                list.Add(new PickListConfigurationControl(trait, null, 50));
                return list;
            case StringValueTypes.NumericText:
                list.Add(new DefaultValueMetaDataOptions(trait, []));
                return list;
            case StringValueTypes.List:
            case StringValueTypes.SelectList:
                list.Add(new SelectableListConfigurationControl(trait));
                list.Add(new AllowMultiSelectConfigurationControl(trait));
                list.Add(new AllowUserEditsConfigurationControl(trait));
                list.Add(new IsColoredConfigurationControl(trait));
                list.Add(new SelectListDefaultValueOptions(trait, []));
                return list;
            case StringValueTypes.Checkboxes:
                list.Add(new PickListConfigurationControl(trait, StringResources.EditControl_CheckboxValuesLabel, 40));
                return list;
            // These types return an empty list rather than null.
            case StringValueTypes.MultilineText:
            case StringValueTypes.ImageAssetList:
            case StringValueTypes.ReadonlyText:
            case StringValueTypes.RichText:
            case StringValueTypes.Url:
                return list;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }

    /// <summary>
    /// AfterSave, OnLoadForEdit and ValidateValue are no-ops by default. CommitChanges must be
    /// implemented by every control.
    /// </summary>
    public virtual Task AfterSave()
    {
        return Task.CompletedTask;
    }

    public abstract Task CommitChanges();
    
    public virtual void ValidateValue() {}

    public virtual Task OnLoadForEdit()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns where an edit should be saved. Unshared traits always resolve to ApplyToAllForms.
    /// For shared traits the user is asked if the mode is still Undefined.
    /// </summary>
    protected async Task<TraitEditMode> DetermineEditMode(bool unshareIfRecordTypeTraitOnly = false)
    {
        if (Parent.IsSharedTrait)
        {
            if (Parent.EditMode is TraitEditMode.Undefined)
                await Parent.PromptUserForEditModeSaveDecision();

            if (Parent.EditMode is TraitEditMode.CurrentFormOnly && unshareIfRecordTypeTraitOnly)
            {
                // Only reached when the caller asks for unsharing and the user chose the current
                // form only. The mode returned is whatever the parent holds after UnshareTrait.
                Logger.LogWarning($"Unsharing trait {Trait.Name} ({Trait.DataType.ToDisplayTypeName(Trait.ValueType)}) because user chose to modify only the recordType instance");
                await Parent.UnshareTrait();
                return Parent.EditMode;
            }

            if (Parent.EditMode is not TraitEditMode.Undefined)
                return Parent.EditMode;
            // The mode can still be Undefined after the question when the dialog was dismissed, and
            // that case is saved to all forms.
            return TraitEditMode.ApplyToAllForms; // if "cancel"
        }

        // By default, incorporating into the trait itself will apply to all the instances in case they don't share
        return TraitEditMode.ApplyToAllForms;
    }
}
