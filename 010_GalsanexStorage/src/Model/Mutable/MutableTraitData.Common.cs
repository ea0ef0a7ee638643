namespace Galsanex.Storage.Model.Mutable;

using System.Text;
using TraitData;

/// <summary>
/// The mutable version of a <see cref="TraitData.TraitDataBase"/> instance.
/// See <see cref="TraitData.TraitData{TValue}"/> for the documentation on this type.
/// Do not use this type unless you are in a using block or call ToImmutableObject() at the end of the processing.
/// Resource consumed; you must dispose of this type or evaluate it when you are done.
/// </summary>
public abstract record MutableTraitData<T> : MutableGalsanexObject<T>, IMutableTraitData<T>
    where T : TraitDataBase
{
    /// <summary>
    /// Backing value for the <see cref="IsSkipped"/> property.
    /// </summary>
    private bool isSkipped;

    /// <summary>
    /// Backing value for the <see cref="Version"/> property.
    /// </summary>
    private int version;

    /// <summary>
    /// Backing value for the <see cref="Deleted"/> property.
    /// </summary>
    private bool deleted;

    /// <summary>
    /// Backing value for the <see cref="Trait"/> property.
    /// </summary>
    private Trait trait;

    /// <summary>
    /// Backing value for the <see cref="UpdatedAt"/> property.
    /// </summary>
    private DateTimeOffset updatedAt;

    /// <summary>
    /// Backing value for the <see cref="DisplayText"/> property.
    /// </summary>
    private string? displayText;

    /// <summary>
    /// Create a mutable version of a <see cref="TraitData.TraitData{TValue}"/> instance.
    /// </summary>
    /// <param name="original">The <see cref="TraitData.TraitData{TValue}"/> to mutate.</param>
    protected MutableTraitData(T original) : base(original)
    {
        // The skip state is not stored as its own field; it comes from the display text equal to
        // the skip marker.
        Trait = original.Trait;
        UpdatedAt = original.UpdatedAt;
        DisplayText = original.DisplayText;
        Deleted = original.Entity.Deleted;
        Version = original.Entity.Version;
        IsSkipped = original.DisplayText == TraitDataBase.SkipCharacter;
    }

    /// <summary>
    /// Create a new mutable version of a <see cref="TraitData.TraitData{TValue}"/> instance.
    /// </summary>
    /// <param name="trait">The <see cref="Trait"/> the data is about.</param>
    /// <param name="displayText">The friendly value of the data.</param>
    protected MutableTraitData(Trait trait, string displayText)
    {
        Trait = trait;
        DisplayText = displayText;
        // A new value is stamped with local now, which goes into the stored entity as Unix
        // milliseconds.
        UpdatedAt = DateTimeOffset.Now;
    }

    /// <summary>
    /// Create a new version of the data type with the ID and timestamp of the replaced object.
    /// </summary>
    /// <returns>The newly created data object.</returns>
    protected abstract T CreateNewImmutableObject();

    /// <summary>
    /// Get an array of values held by this <see cref="TraitData.TraitData{TValue}"/> instance.
    /// Most use cases will only have one value, but this allows you to store multiple values.
    /// </summary>
    public abstract object?[] GetValues();

    /// <summary>
    /// Get the number of values held by this <see cref="TraitData.TraitData{TValue}"/> instance.
    /// </summary>
    public abstract int ValuesCount { get; }

    /// <summary>
    /// Clear the values and the display text of this <see cref="TraitData.TraitData{TValue}"/> instance.
    /// </summary>
    public abstract void ClearAndMarkDeleted();

    /// <summary>
    /// Get or set a value indicating whether to skip recording this trait in the dataset.
    /// </summary>
    public bool IsSkipped
    {
        get => isSkipped;
        set => isSkipped = value;
    }

    /// <inheritdoc />
    public int Version
    {
        get => version;
        set => version = value;
    }

    /// <inheritdoc />
    public bool Deleted
    {
        get => deleted;
        set => deleted = value;
    }

    /// <summary>
    /// Get or set the <see cref="TraitData.TraitData{TValue}"/> the data is about.
    /// </summary>
    public Trait Trait
    {
        get => trait;
        set => trait = value;
    }

    /// <summary>
    /// Get the ID of the trait the data is about.
    /// </summary>
    public string TraitId => Trait.Id;

    /// <summary>
    /// Get or set the timestamp associated with the <see cref="TraitData.TraitData{TValue}"/>.
    /// </summary>
    public DateTimeOffset UpdatedAt
    {
        get => updatedAt;
        set => updatedAt = value;
    }

    /// <summary>
    /// Get the data type of the values held by this <see cref="TraitData.TraitData{TValue}"/> instance.
    /// </summary>
    public DataType DataType => Trait.DataType;

    /// <summary>
    /// Get the values held by this <see cref="TraitData.TraitData{TValue}"/> instance.
    /// Most use cases will only have one value, but this allows you to store multiple values.
    /// </summary>
    public object?[] Values => GetValues();

    /// <inheritdoc />
    public string? DisplayText
    {
        get => displayText;
        set => displayText = value;
    }

    /// <inheritdoc />
    TraitDataBase IMutableTraitData.Original => Original;

    /// <inheritdoc />
    T IMutableTraitData<T>.ToImmutableObject() => ToImmutableObject();

    /// <inheritdoc />
    TraitDataBase IMutableTraitData.ToImmutableObject() => ToImmutableObject();

    /// <inheritdoc />
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(nameof(MutableTraitData<T>));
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

        builder.Append("IsSkipped = ");
        builder.Append(IsSkipped);
        builder.Append(", Version = ");
        builder.Append(Version);
        builder.Append(", Deleted = ");
        builder.Append(Deleted);
        builder.Append(", Trait = ");
        builder.Append(Trait);
        builder.Append(", TraitId = ");
        builder.Append(TraitId);
        builder.Append(", UpdatedAt = ");
        builder.Append(UpdatedAt);
        builder.Append(", DataType = ");
        builder.Append(DataType);
        // Appending an array prints its type name, not its elements.
        builder.Append(", Values = ");
        builder.Append(Values);
        builder.Append(", ValuesCount = ");
        builder.Append(ValuesCount);
        builder.Append(", DisplayText = ");
        builder.Append(DisplayText);

        return true;
    }
}
