using System.Runtime.CompilerServices;
using System.Text;

namespace Galsanex.Storage.Model;

/// <summary>
/// A generic version of RecordData, exposing a strongly-typed TraitData property.
/// </summary>
/// <typeparam name="T">The specific <see cref="TraitDataBase"/> type.</typeparam>
public record RecordData<T> : RecordData where T : TraitData.TraitDataBase
{
    /// <inheritdoc/>
    public RecordData(Record record, Trait trait, RecordTypeTrait recordTypeTrait, T traitData, IDataStorage storage)
        : base(record, trait, recordTypeTrait, traitData, storage)
    {

    }

    /// <inheritdoc/>
    public RecordData(Record record, RecordTypeTrait recordTypeTrait, T traitData, IDataStorage storage)
        : base(record, recordTypeTrait.Trait, recordTypeTrait, traitData, storage)
    {
    }

    /// <summary>
    /// The trait value for this record data.
    /// </summary>
    public new T TraitData
    {
        // The cast holds because both constructors accept only a T. A base TraitData of any other
        // type would make this getter throw InvalidCastException.
        get => (T)base.TraitData;
        // Writes through to the base property, so there is one stored value that base equality,
        // printing and DisplayValue all read.
        init => base.TraitData = value;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        // nameof drops the type argument, so the output starts with "RecordData", the same as the
        // base type's output.
        sb.Append(nameof(RecordData));
        sb.Append(" { ");
        // PrintMembers returns true once it has written members, which gives "RecordData { ... }"
        // with a space before the closing brace.
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The comma is added only when the base wrote members, so the TraitData appended below
        // stays separated from them.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("TraitData = ");
        builder.Append(this.TraitData);

        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode() => base.GetHashCode();

    /// <inheritdoc />
    public virtual bool Equals(RecordData<T>? other) => (object)this == other || base.Equals(other);

    /// <summary>
    /// Copy constructor.
    /// </summary>
    /// <param name="original">The original record data.</param>
    protected RecordData(RecordData<T> original) : base(original)
    {
    }
}

/// <summary>
/// Contains a record along with its type and other nested data.
/// </summary>
public record RecordData
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="record">The record</param>
    /// <param name="trait">The trait of the record.</param>
    /// <param name="recordTypeTrait">The recordTypeTrait for the underlying record type.</param>
    /// <param name="traitData">The trait data for the specific trait.</param>
    /// <param name="storage">The data source for this record.</param>
    protected internal RecordData(Record record, Trait trait, RecordTypeTrait recordTypeTrait, TraitData.TraitDataBase traitData, IDataStorage storage)
    {
        this.Record = record;
        this.Trait = trait;
        this.RecordTypeTrait = recordTypeTrait;
        // DisplayValue and ToString dereference this value, so a null traitData makes both throw
        // NullReferenceException.
        this.TraitData = traitData;
        this.Storage = storage;
    }

    /// <summary>
    /// The display value of the trait data
    /// </summary>
    public string DisplayValue => this.TraitData.DisplayText;

    /// <summary>
    /// The record type trait for this record.
    /// </summary>
    public RecordTypeTrait RecordTypeTrait { get; init; }

    /// <summary>
    /// The record represented by this record data.
    /// </summary>
    public Record Record { get; init; }

    /// <summary>
    /// The storage for this record.
    /// </summary>
    public IDataStorage Storage { get; init; }

    /// <summary>
    /// The trait of the record.
    /// </summary>
    public Trait Trait { get; init; }

    /// <summary>
    /// The trait data for the specific trait.
    /// </summary>
    public TraitData.TraitDataBase TraitData { get; init; }

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(nameof(RecordData));
        sb.Append(" { ");
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack if members
        // print one another recursively.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("DisplayValue = ");
        builder.Append(this.DisplayValue);
        builder.Append(", RecordTypeTrait = ");
        builder.Append(this.RecordTypeTrait);
        builder.Append(", Record = ");
        builder.Append(this.Record);
        builder.Append(", Storage = ");
        builder.Append(this.Storage);
        builder.Append(", Trait = ");
        builder.Append(this.Trait);
        builder.Append(", TraitData = ");
        builder.Append(this.TraitData);

        return true;
    }
}
