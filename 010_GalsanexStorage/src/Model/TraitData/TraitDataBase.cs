/*
 * Wraps a stored TraitDataEntity together with the Trait it belongs to, and exposes the entity's
 * fields through ITraitData. Changes are made by creating copies with with-expressions, not by
 * editing an instance in place. The constructor requires the entity's TraitId to equal the trait's
 * Id, and WithTrait keeps the two matched in any copy it makes. OnUpdate swaps in a newer entity
 * from storage, refuses any change of TraitId, and lets the derived type refresh its typed values.
 * Equality and hashing combine the base object with the entity and the trait.
 */
using System.Text;
using static System.Linq.Enumerable;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Model.TraitData;
#nullable enable

public abstract record TraitDataBase : GalsanexObject, ITraitData
{
    /// <summary>
    /// Special character used by UI to represent a skipped trait.
    /// </summary>
    public static string SkipCharacter = "Ø";

    /// <summary>
    /// The current entity. Derived copies get a new entity through with-expressions and never edit
    /// the old one in place.
    /// </summary>
    private TraitDataEntity _entity;
    internal TraitDataEntity Entity { get => _entity; set => _entity = value; }

    GalsanexDataType IGalsanexData.EntityType => GalsanexDataType.TraitData;

    /// <inheritdoc/>
    public string TraitId => Entity.TraitId;

    /// <inheritdoc/>
    public DateTimeOffset UpdatedAt => Entity.UpdatedAt;

    /// <inheritdoc/>
    public DataType DataType => Entity.DataType;

    /// <inheritdoc/>
    public string? DisplayText => Entity.DisplayText;

    /// <inheritdoc/>
    public IEnumerable<string> AsStringValues() => Entity.HasValues
        ? Entity.GetValues().Select(_ => _.ToString()!)
        : Array.Empty<string>();

    /// <summary>
    /// Related objects count as active only while the linked trait is active.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive => Trait.IsActive;


    /// <summary>
    /// Gets a value showing whether the trait data has been skipped.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IsSkipped => DisplayText == SkipCharacter && ValuesCount == 0;

    object?[]? ITraitData.GetValues() => Entity.GetValues();


    private readonly Trait _trait;
     /// <summary>
    /// Gets or sets the trait associated with the <see cref="TraitDataBase"/>
    /// </summary>
    public Trait Trait { get => _trait; internal init => _trait = value; }


    bool ITraitData.Deleted => Entity.Deleted;


    /// <summary>
    /// Creates a new <seealso cref="TraitDataBase"/> using the specified <seealso cref="Trait"/>.
    /// </summary>
    /// <param name="trait">The <seealso cref="Trait"/> to associate with the <seealso cref="TraitDataBase"/>.</param>
    /// <returns>The updated <seealso cref="TraitDataBase"/> with the specified <seealso cref="Trait"/>.</returns>
    public TraitDataBase WithTrait(Trait trait)
    {
        // Record value equality is used here, so an equal trait returns this same instance and no
        // copy is made.
        if (trait == Trait)
        {
            return this;
        }

        // Trait and the entity's TraitId are set together so that the copy keeps entity.TraitId
        // equal to Trait.Id.
        var result = this with
        {
            Trait = trait,
            Entity = Entity with { TraitId = trait.Id }
        };

        return result;
    }

    /// <inheritdoc />
    protected override GalsanexObject OnCopy(GalsanexObject copy)
    {
        // Any copy that is not a TraitDataBase makes this cast throw InvalidCastException.
        var s = (TraitDataBase)copy;

        var result = s with { };
        // The entity copy takes the copy's Id, so the object and its entity agree on identity even
        // if the two Ids differed before.
        result._entity = s.Entity with { Id = s.Id, };

        return result;
    }

    /// <inheritdoc />
    protected override void OnIdChanged(string? previous, string id)
    {
        // An entity Id that matches neither the new Id nor the previous one is only logged as an
        // error. The new Id is still applied below.
        if (_entity.Id != id && _entity.Id != previous)
        {
            Storage?.Logger.Error("Unexpected TraitData ID change");
        }

        _entity = _entity with { Id = id };
        base.OnIdChanged(previous, id);
    }

    /// <inheritdoc />
    internal sealed override bool OnUpdate(GalsanexEntityBase entity, ICachedDataStorage storage)
    {
        // Only a TraitDataEntity can update trait data. Any other entity type throws.
        if (entity is not TraitDataEntity e)
        {
            throw new InvalidOperationException($"Cannot update TraitData with entity {entity}");
        }

        // A trait data object stays tied to one trait. A new entity with a different TraitId
        // throws instead of being applied.
        if (Entity != null && TraitId != e.TraitId)
        {
            throw new InvalidOperationException("TraitData.TraitId cannot be changed after initialization");
        }

        bool result = false;
        // This is a record value comparison, so the derived hook runs only when the content really
        // differs. Storage is assigned below in either case.
        if (Entity != entity)
        {
            _entity = e;
            OnUpdate(e, storage);
            result = true;
        }

        Storage = storage;

        return result;
    }

    /// <summary>
    /// Hook for derived types to rebuild their typed values from the newly applied entity.
    /// </summary>
    internal abstract void OnUpdate(TraitDataEntity traitDataEntity, ICachedDataStorage storage);

    /// <inheritdoc />
    protected override object GetSerializationObject() => Entity;

    /// <summary>
    /// Gets the number of values stored by the <seealso cref="TraitData"/>.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public abstract int ValuesCount { get; }

    /// <summary>
    /// Gets the list of values stored by the <seealso cref="TraitData"/> as an IEnumerable, without regards to the underlying type.
    /// </summary>
    protected internal abstract System.Collections.IEnumerable GetDeserializedValues();

    /// <inheritdoc/>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append("TraitDataBase");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');

        return builder.ToString();
    }

    /// <summary>
    /// Returns true in every case, so ToString always adds a space before the closing brace.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("TraitId = ");
        builder.Append(this.TraitId);
        builder.Append(", UpdatedAt = ");
        builder.Append(this.UpdatedAt.ToString());
        builder.Append(", DataType = ");
        builder.Append(this.DataType.ToString());
        builder.Append(", DisplayText = ");
        builder.Append(this.DisplayText);
        builder.Append(", IsSkipped = ");
        builder.Append(this.IsSkipped.ToString());
        builder.Append(", ValuesCount = ");
        builder.Append(this.ValuesCount.ToString());
        builder.Append(", Trait = ");
        builder.Append(this.Trait);

        return true;
    }

    /// <summary>
    /// Hash value representing this <see cref="TraitData"/>
    /// </summary>
    /// <returns>The hash.</returns>
    public override int GetHashCode()
    {
        int hashCode = base.GetHashCode();
        // Combines the base hash with the entity and trait hashes. EqualityComparer.Default gives
        // a fixed hash for null.
        hashCode = hashCode * -1521134295 + EqualityComparer<TraitDataEntity>.Default.GetHashCode(_entity);
        hashCode = hashCode * -1521134295 + EqualityComparer<Trait>.Default.GetHashCode(_trait);
        return hashCode;
    }

    /// <summary>
    /// This returns TraitDataBase, not the runtime type. Unless a derived record overrides it,
    /// instances of different derived types compare only by base state, entity and trait.
    /// </summary>
    protected override Type EqualityContract => typeof(TraitDataBase);
    public virtual bool Equals(TraitDataBase? other) => ReferenceEquals(this, other) ||
            (base.Equals(other) &&
            EqualityComparer<TraitDataEntity>.Default.Equals(_entity, other!._entity) &&
            EqualityComparer<Trait>.Default.Equals(_trait, other._trait));

    /// <summary>
    /// Copy constructor used by with-expressions. It shares the original's entity and trait
    /// references.
    /// </summary>
    protected TraitDataBase(TraitDataBase original) : base(original)
    {
        _entity = original._entity;
        _trait = original._trait;
    }

    internal TraitDataBase(TraitDataEntity entity, Trait trait, ICachedDataStorage storage)
        : base(entity, storage)
    {
        // Sets up the invariant that WithTrait and OnUpdate keep afterwards.
        if (entity.TraitId != trait.Id)
        {
            throw new InvalidOperationException("TraitData.TraitId must match Trait.Id");
        }

        _entity = entity;
        _trait = trait;
    }
}
