namespace Galsanex.Storage.Model.Mutable;

using MetaData;
using System.Text;

/// <summary>
/// The mutable version of a <see cref="Trait"/> instance.
/// See <see cref="Trait"/> for the documentation on this type.
/// Do not use this type unless you are in a using block or call ToImmutableObject() at the end of the processing.
/// Resource consumed; you must dispose of this type or evaluate it when you are done.
/// </summary>
public record MutableTrait : MutableGalsanexData<Trait>, ITrait, IGalsanexData
{
    /// <summary>
    /// Create a mutable version of a <see cref="Trait"/> instance.
    /// </summary>
    /// <param name="trait">The <see cref="Trait"/> to make mutable.</param>
    public MutableTrait(Trait trait) : base(trait)
    {
        Name = trait.Name;
        DataType = trait.DataType;
        Description = trait.Description;
        MetaData = trait.MetaData;
        RelatedRecordTypeId = trait.RelatedRecordTypeId;
        ValueType = trait.ValueType;
    }

    /// <summary>
    /// Create a new mutable version of a <see cref="Trait"/> instance.
    /// </summary>
    /// <param name="name">The friendly name of the trait.</param>
    /// <param name="dataType">The <see cref="DataType"/> to use to store the trait values.</param>
    public MutableTrait(string name, DataType dataType)
    {
        Name = name;
        DataType = dataType;
    }

    /// <inheritdoc />
    public override Trait ToImmutableObject()
    {
        if (Original != null)
        {
            // Rebuilt from every editable field; the ID is applied separately afterwards so that
            // the comparison covers it.
            var newObject = Original with { Name = Name, DataType = DataType, Description = Description, MetaData = MetaData, RelatedRecordTypeId = RelatedRecordTypeId, ValueType = ValueType };
            newObject.SetId(Id);
            // Record equality means no edit was made, and the existing snapshot instance is
            // returned.
            if (newObject == Original)
            {
                return Original;
            }

            // An active snapshot stays as Original, so each later call still compares against it;
            // an inactive one is replaced by the new snapshot.
            if (!Original.IsActive)
            {
                Original = newObject;
            }
            return newObject;
        }

        // With no snapshot yet, a new trait is built with this copy's ID and stored as Original.
        var newItem = new Trait(Name, DataType, id: Id) { Description = Description, MetaData = MetaData, RelatedRecordTypeId = RelatedRecordTypeId, ValueType = ValueType };
        Original = newItem;
        return newItem;
    }

    /// <summary>
    /// Get or set the friendly name for the trait
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Get or set the basic type of the trait.
    /// </summary>
    public DataType DataType { get; set; }

    /// <summary>
    /// Get or set the description of the trait.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Get or set the metadata associated with the trait.
    /// </summary>
    public TraitMetaData? MetaData { get; set; }

    /// <summary>
    /// Get or set the related record type identifier for the trait.
    /// </summary>
    public string? RelatedRecordTypeId { get; set; }

    /// <summary>
    /// Get or set a subtype for the trait.  Useful for string and decimal data types.
    /// </summary>
    public int? ValueType { get; set; }

    /// <inheritdoc />
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(nameof(MutableTrait));
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Name = ");
        builder.Append(Name);
        builder.Append(", DataType = ");
        builder.Append(DataType);
        builder.Append(", Description = ");
        builder.Append(Description);
        builder.Append(", MetaData = ");
        builder.Append(MetaData);
        builder.Append(", RelatedRecordTypeId = ");
        builder.Append(RelatedRecordTypeId);
        builder.Append(", ValueType = ");
        builder.Append(ValueType);

        return true;
    }
}
