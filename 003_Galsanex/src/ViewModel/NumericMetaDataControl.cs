/*
 * Edit controls for one numeric setting of a trait's metadata: minimum, maximum, increment or
 * default, plus precision for decimals. Each control captures the stored settings at construction,
 * preferring the record-type copy over the trait's. HasChanges compares the entered Value with
 * that snapshot. CommitChanges rebuilds the settings record with only the selected field replaced,
 * then stores it on the trait for all forms or as a record-type override, depending on the edit
 * mode.
 */
using System;
using System.Threading.Tasks;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;

namespace Galsanex.ViewModel;

public class NumericMetaDataControl : NumericMetaDataBase
{
    /// <summary>
    /// Snapshot of the settings in effect at construction; the record-type copy is read first and
    /// wins over the trait's.
    /// </summary>
    readonly NumericTraitMetaData _originalData;

    public NumericMetaDataControl(MetaType type, ITraitConfiguration parent)
        : base(type, parent)
    {
        _originalData = RecordTypeTrait.MetaData?.NumericMetaData ?? Trait.MetaData?.NumericMetaData;
    }

    /// <summary>
    /// With no stored settings, any entered value is a change; a cleared value on existing settings
    /// compares as null, matching what is stored on commit.
    /// </summary>
    public override bool HasChanges =>
        _originalData switch
        {
            null => Value != null,
            _ => Type switch
            {
                MetaType.Min => _originalData.MinValue != (Value == null ? null : Convert.ToInt64(Value)),
                MetaType.Max => _originalData.MaxValue != (Value == null ? null : Convert.ToInt64(Value)),
                MetaType.Increment => _originalData.Increment != (Value == null ? null : Convert.ToInt64(Value)),
                MetaType.Default => _originalData.DefaultValue != (Value == null ? null : Convert.ToInt64(Value)),
                _ => true
            }
        };

    public override async Task CommitChanges()
    {
        // Re-reads the currently stored settings rather than the snapshot, so changes stored after
        // construction are kept; a cleared Value stores null.
        var meta = RecordTypeTrait.MetaData?.NumericMetaData ??
                   Trait.MetaData?.NumericMetaData ??
                   new NumericTraitMetaData();
        // Whole numbers pass through Convert.ToInt64, or Convert.ToInt32 for Increment. Any
        // MetaType outside these four throws here.
        meta = Type switch
        {
            MetaType.Min => meta with
            {
                MinValue = Value == null ? null :
                    Convert.ToInt64(Value)
            },
            MetaType.Max => meta with
            {
                MaxValue = Value == null ? null :
                    Convert.ToInt64(Value)
            },
            MetaType.Increment => meta with
            {
                Increment = Value == null ? null :
                    Convert.ToInt32(Value)
            },
            MetaType.Default => meta with
            {
                DefaultValue = Value == null ? null :
                    Convert.ToInt64(Value)
            },
            _ => throw new ArgumentOutOfRangeException()
        };

        var mutableTrait = RecordTypeTrait;
        // Guarantees a record for the with expressions below, which cannot copy null.
        mutableTrait.MetaData ??= new RecordTypeTraitMetaData();

        // Nothing is written until the edit mode is known.
        var editMode = await DetermineEditMode(false);
        switch (editMode)
        {
            case TraitEditMode.ApplyToAllForms:
                // The record-type copy is read before the trait's, so clearing it lets the shared
                // value take effect.
                Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with { NumericMetaData = meta };
                RecordTypeTrait.MetaData = RecordTypeTrait.MetaData with { NumericMetaData = null };
                break;

            default:
                // Any other mode keeps the change local to this record type and leaves the trait's
                // settings untouched.
                RecordTypeTrait.MetaData = RecordTypeTrait.MetaData with { NumericMetaData = meta };
                break;
        }
    }
}

public class DecimalMetaDataControl : NumericMetaDataBase
{
    readonly DecimalTraitMetaData _originalData;

    public DecimalMetaDataControl(MetaType type, ITraitConfiguration parent)
        : base(type, parent)
    {
        _originalData = RecordTypeTrait.MetaData?.DecimalMetaData ?? Trait.MetaData?.DecimalMetaData;
    }

    /// <summary>
    /// object.Equals treats boxed values of different types as unequal, so the int Precision is
    /// cast to double? before comparing. With no stored settings, only a null entry counts as
    /// unchanged.
    /// </summary>
    public override bool HasChanges =>
        _originalData switch
        {
            null => Value != null,
            _ => Type switch
            {
                MetaType.Min => !Equals(_originalData.MinValue, Value),
                MetaType.Max => !Equals(_originalData.MaxValue, Value),
                MetaType.Increment => !Equals(_originalData.Increment, Value),
                MetaType.Default => !Equals(_originalData.DefaultValue, Value),
                MetaType.Precision => !Equals((double?)_originalData.Precision, Value),
                _ => true
            }
        };

    public override async Task CommitChanges()
    {
        var meta = RecordTypeTrait.MetaData?.DecimalMetaData ??
                   Trait.MetaData?.DecimalMetaData ??
                   new DecimalTraitMetaData();
        // Values are stored as entered, except Precision, which Convert.ToInt32 turns into an int.
        meta = Type switch
        {
            MetaType.Min => meta with { MinValue = Value },
            MetaType.Max => meta with { MaxValue = Value },
            MetaType.Increment => meta with { Increment = Value },
            MetaType.Default => meta with { DefaultValue = Value },
            MetaType.Precision => meta with { Precision = Value == null ? null : Convert.ToInt32(Value) },
            _ => throw new ArgumentOutOfRangeException()
        };

        var mutableTrait = RecordTypeTrait;
        mutableTrait.MetaData ??= new RecordTypeTraitMetaData();

        var editMode = await DetermineEditMode(false);
        switch (editMode)
        {
            case TraitEditMode.ApplyToAllForms:
                Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with { DecimalMetaData = meta };
                RecordTypeTrait.MetaData = RecordTypeTrait.MetaData with { DecimalMetaData = null };
                break;

            default:
                RecordTypeTrait.MetaData = RecordTypeTrait.MetaData with { DecimalMetaData = meta };
                break;
        }
    }
}
