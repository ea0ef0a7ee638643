namespace Galsanex.Storage.Model.Mutable;

using MetaData;
using System.Text;

/// <summary>
/// The mutable version of a <see cref="RecordTypeTrait"/> instance.
/// See <see cref="RecordTypeTrait"/> for the documentation on this type.
/// Do not use this type unless you are in a using block or call ToImmutableObject() at the end of the processing.
/// Resource consumed; you must dispose of this type or evaluate it when you are done.
/// </summary>
public record MutableRecordTypeTrait : MutableGalsanexData<RecordTypeTrait>, IRecordTypeTrait, IGalsanexData
{
    /// <summary>
    /// Creates a mutable version of a <see cref="RecordTypeTrait"/> instance.
    /// </summary>
    /// <param name="recordTypeTrait">The <see cref="RecordTypeTrait"/> to make mutable.</param>
    public MutableRecordTypeTrait(RecordTypeTrait recordTypeTrait) : base(recordTypeTrait)
    {
        RecordType = recordTypeTrait.RecordType;
        SortOrder = recordTypeTrait.SortOrder;
        MetaData = recordTypeTrait.MetaData;
        RelatedRecordTypeId = recordTypeTrait.RelatedRecordTypeId;
        Trait = recordTypeTrait.Trait;
    }

    /// <summary>
    /// Creates a new mutable version of a <see cref="RecordTypeTrait"/> instance.
    /// </summary>
    /// <param name="recordType">The <see cref="RecordType"/> the trait belongs to.</param>
    /// <param name="trait">The <see cref="Trait"/> that is being associated with the record type.</param>
    public MutableRecordTypeTrait(RecordType recordType, Trait trait)
    {
        RecordType = recordType;
        Trait = trait;
        // The ID comes from the trait only; if generation yields null the base class ID stays.
        Id = RecordTypeTrait.GenerateRecordTypeTraitId(null, trait) ?? Id;
    }

    /// <summary>
    /// Get or set the <see cref="RecordType"/> the trait belongs to.
    /// </summary>
    public RecordType RecordType { get; set; }

    /// <summary>
    /// Get the identifier of the record type id.  To change the record type, use <see cref="RecordType"/>.
    /// </summary>
    public string RecordTypeId => RecordType.Id;

    /// <summary>
    /// Get or set the sort order, if set.  If not set, this will be null.
    /// </summary>
    public int? SortOrder { get; set; }

    /// <summary>
    /// Get or set a value indicating whether the trait is a label.
    /// </summary>
    public bool IsLabel
    {
        // A missing metadata record reads as false, the same as an explicit false.
        get => MetaData?.Label == true;
        set
        {
            // Metadata is created on first write, so setting any flag on a link without metadata
            // gives a record with only that flag set.
            var meta = MetaData ?? new();
            MetaData = meta with { Label = value };
        }
    }

    /// <summary>
    /// Get or set the trait metadata.
    /// </summary>
    public RecordTypeTraitMetaData? MetaData { get; set; }

    /// <summary>
    /// Get or set the related record type to this trait.  Note that this is optional.
    /// </summary>
    public string? RelatedRecordTypeId { get; set; }

    /// <summary>
    /// Get or set a value indicating that the trait is required during data capture.
    /// </summary>
    public bool Required
    {
        get => MetaData?.Required == true;
        set
        {
            var meta = MetaData ?? new();
            MetaData = meta with { Required = value };
        }
    }

    /// <summary>
    /// Get or set a value indicating that the trait is hidden in the user interface.
    /// </summary>
    public bool Hidden
    {
        get => MetaData?.Hidden == true;
        set
        {
            var meta = MetaData ?? new();
            MetaData = meta with { Hidden = value };
        }
    }

    /// <summary>
    /// Get or set the <see cref="Trait"/> that is being associated with the record type.
    /// </summary>
    public Trait Trait { get; set; }

    /// <summary>
    /// Get the identifier of the trait. To modify the trait, use <see cref="Trait"/>.
    /// </summary>
    public string TraitId => Trait.Id;

    /// <inheritdoc />
    public override RecordTypeTrait ToImmutableObject()
    {
        // With an existing snapshot, the stored record is rebuilt from the current fields and
        // returned only if it differs, so an unchanged copy hands back the very same instance.
        if (Original != null)
        {
            var newObject = Original with { InternalRecordType = RecordType, InternalTrait = Trait, MetaData = MetaData, RelatedRecordTypeId = RelatedRecordTypeId, SortOrder = SortOrder };
            // The ID is applied after the with-expression, so that record equality below also
            // compares the current Id and a changed ID alone counts as a change.
            newObject.SetId(Id);
            if (newObject != Original)
            {
                return newObject;
            }

            // Original is not replaced here, so repeated calls keep comparing against the snapshot
            // this copy was opened with.
            return Original;
        }

        // With no snapshot yet, the ID is checked against the current trait name, because Trait
        // may have been replaced after the constructor generated the ID.
        var normalizedName = Helpers.JsonSerializeHelper.NormalizeId(Trait.Name, true, true);
        if (normalizedName != null)
        {
            // The prefix is cut to at most the raw name length, so a normalized form longer than
            // the name cannot make the check fail on its own.
            var expectedPrefix = normalizedName[..Math.Min(normalizedName.Length, Trait.Name.Length)];
            if (!Id.StartsWith(expectedPrefix))
            {
                // The trait name was changed; need to update the ID accordingly.
                Id = string.IsNullOrEmpty(Trait.Name) ? Id : RecordTypeTrait.GenerateRecordTypeTraitId(null, Trait) ?? Id;
            }
        }
        // The first snapshot becomes Original, so a second call without edits takes the comparison
        // path and returns the same instance.
        var newItem = new RecordTypeTrait(RecordType, Trait, id: Id) { MetaData = MetaData, RelatedRecordTypeId = RelatedRecordTypeId, SortOrder = SortOrder };
        Original = newItem;
        return newItem;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(nameof(MutableRecordTypeTrait));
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

        builder.Append("RecordType = ");
        builder.Append(RecordType);
        builder.Append(", RecordTypeId = ");
        builder.Append(RecordTypeId);
        builder.Append(", SortOrder = ");
        builder.Append(SortOrder);
        builder.Append(", IsLabel = ");
        builder.Append(IsLabel);
        builder.Append(", MetaData = ");
        builder.Append(MetaData);
        builder.Append(", RelatedRecordTypeId = ");
        builder.Append(RelatedRecordTypeId);
        builder.Append(", Required = ");
        builder.Append(Required);
        builder.Append(", Hidden = ");
        builder.Append(Hidden);
        builder.Append(", Trait = ");
        builder.Append(Trait);
        builder.Append(", TraitId = ");
        builder.Append(TraitId);

        return true;
    }
}
