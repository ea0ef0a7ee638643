/*
 * A selectable menu entry for one way to create a trait: either reuse an existing trait template
 * or make a new field of a given data type and value type. Selecting the entry marks it and raises
 * Selected. Save first brings the chosen data type and value type into the trait. An optional hook
 * may then swap the trait and its record-type link. Finally the trait is inserted or updated, and
 * after that the link is inserted.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;

using Galsanex.Properties;
using TraitDataTypeFilters = Galsanex.ViewModel.NewTraitViewModel.TraitDataTypeFilters;


namespace Galsanex.ViewModel;

public class NewTraitSetupViewModel : MenuItem
{
    private string _name;

    /// <summary>
    /// Template entries leave Types and ValueType null and RequiresConfiguration false.
    /// </summary>
    public NewTraitSetupViewModel(Trait traitTemplate)
        : base(null,traitTemplate.Name)
    {
        DataType = traitTemplate.DataType;
        Name = traitTemplate.Name;
        Description = traitTemplate.Description;
        TraitTemplate = traitTemplate;
    }

    public NewTraitSetupViewModel(DataType dataType, string name, int? valueType,
        bool requiresAdditionalConfig, params TraitDataTypeFilters[] types)
        : base(null,name)
    {
        Types = types;
        DataType = dataType;
        Name = name;
        ValueType = valueType;
        RequiresConfiguration = requiresAdditionalConfig;
    }

    /// <summary>
    /// Template entries use the share-existing format; other entries give text such as "New " +
    /// type name + " field".
    /// </summary>
    public string DataTypeDescription =>
        TraitTemplate != null
                ? string.Format(
                    StringResources.NewTrait_ShareExistingFormat,
                    TraitTemplate.ToDisplayTypeName())
                : "New " + DataType.ToDisplayTypeName(ValueType) + " field";

    public event EventHandler Selected;

    protected override Task Select()
    {
        // IsSelected is set before Selected is raised, so handlers already see the entry as
        // selected.
        IsSelected = true;

        Selected?.Invoke(this, EventArgs.Empty);

        return Task.CompletedTask;
    }

    public TraitDataTypeFilters[] Types { get; }

    public DataType DataType { get; }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public int? ValueType { get; set; }

    public Trait TraitTemplate { get; }

    public bool RequiresConfiguration { get; set; }

    public Func<RecordType, Trait, RecordTypeTrait, ITemplateStorage, (Trait,RecordTypeTrait)> OnSaveAction { get; set; }
    
    public async Task<RecordTypeTrait> Save(RecordTypeTrait recordTypeTrait, ITemplateStorage storage, bool newTrait)
    {
        var t = recordTypeTrait.Trait;

        //if the user has reselected the datatype, create a new updated Trait.
        if (t.DataType != DataType || t.ValueType != ValueType)
        {
            // Example: if the entry's ValueType is null, it has no template, and the trait's
            // ValueType is 3, the values differ and the rebuilt trait gets a null ValueType.
            t = t with
            {
                DataType = DataType,
                ValueType = ValueType ?? TraitTemplate?.ValueType
            };

            recordTypeTrait = recordTypeTrait.UpdateTrait(t);
        }

        // Runs before anything is written. Its returned trait and link replace the current ones.
        if (OnSaveAction != null)
            (t, recordTypeTrait) = OnSaveAction(recordTypeTrait.RecordType, t, recordTypeTrait, storage);

        // newTrait decides only whether the trait is inserted or updated; the link is inserted
        // either way.
        if (newTrait)
            await storage.Insert(t);
        else
            await storage.Update(t);

        // The trait is written before the link that refers to it.
        await SaveNewRecordTypeTrait(recordTypeTrait, storage);

        return recordTypeTrait;
    }

    public static async Task SaveNewRecordTypeTrait(RecordTypeTrait recordTypeTrait, ITemplateStorage storage)
    {
        await storage.Insert(recordTypeTrait);
    }
}
