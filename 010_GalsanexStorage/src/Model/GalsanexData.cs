/*
 * Holds the ownership, timestamp and reserved-name state shared by every editable stored object,
 * on top of the id, storage and event handling of GalsanexObject. Objects come either from a
 * stored entity, where the base constructor runs Update and so this class's sealed OnUpdate, or
 * from client constructors that stamp local times. The sealed OnUpdate copies the common fields,
 * then hands the entity to the subclass OnUpdate, and the two change flags decide whether the
 * Updated event fires. Owner and updater users are cached lazily by the Fetch methods and cleared
 * on dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Model;

/// <summary>
///     Represents an editable object that was either client or server created and is persisted to remote storage
///     as well as a local cache. Used as a base for <see cref="Workspace"/> and <see cref="Project"/> as well
///     as <see cref="Space"/> and <see cref="Item"/>
/// </summary>
[PublicAPI]
public abstract record GalsanexData : GalsanexObject
{
    //Needed for JsonSerializationOptions.IgnoreReadOnlyProperties and not being able to do JsonIgnoreAttribute
    private DateTimeOffset _localCreated;
    private DateTimeOffset _localUpdated;

    /// <summary>
    /// Cached user for OwnedById; filled by the constructor, by FetchOwnedBy or from the cache
    /// during OnUpdate, and set to null on dispose.
    /// </summary>
    private IProjectUser _ownedBy;
    private IProjectUser _updatedBy;
    private string _ownedById;
    private string _reservedName;
    private string _updatedById;

    /// <summary>
    /// Subclass hook for its own entity fields; it must return true if any of them changed, so that
    /// the Updated event is raised.
    /// </summary>
    internal abstract bool OnUpdate(GalsanexEntity entity, ICachedDataStorage storage);

    /// <summary>
    /// Equals compares this contract first, so an instance equals only objects reporting the same
    /// type.
    /// </summary>
    protected override Type EqualityContract => typeof(GalsanexData);

    internal GalsanexData(GalsanexEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
        // By now the base constructor has already run Update with this entity, so this assignment
        // repeats the OwnedById that OnUpdate stored.
        _ownedById = entity.OwnedById;
    }

    protected GalsanexData(GalsanexDataType entityType, string ownedById = null, string id = null, string reservedName = null) : base(entityType, id)
    {
        // A new object is both owned and last updated by the same user id, or by no one when
        // ownedById is null.
        UpdatedById = _ownedById = ownedById;

        // Both timestamps get one truncated value, so a new object starts with LocalCreated equal
        // to LocalUpdated.
        LocalUpdated = LocalCreated = EntityExtensions.ToMillisecondPrecision(DateTimeOffset.Now);
        ReservedName = reservedName;
    }

    /// <summary>
    /// A null owner passes a null id, leaving both id fields and both cached users null.
    /// </summary>
    protected GalsanexData(GalsanexDataType entityType, IProjectUser ownedBy, string id = null) : this(entityType, ownedBy?.Id, id)
    {
        _updatedBy = _ownedBy = ownedBy;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The base hashes only Id, which keeps the hash the same when other fields change through
        // updates.
        return base.GetHashCode();
    }

    public DateTimeOffset LocalCreated
    {
        get => _localCreated;
        init => _localCreated = value;
    }

    public DateTimeOffset LocalUpdated
    {
        get => _localUpdated;
        init => _localUpdated = value;
    }

    /// <summary>
    ///     The name reserved for this <see cref="Item"/> and its associated <see cref="Space"/>
    /// </summary>
    public string ReservedName
    {
        get => _reservedName;
        init => _reservedName = value;
    }

    [JsonProperty("updatedBy")]
    public string UpdatedById
    {
        get => _updatedById;
        init => _updatedById = value;
    }
        
    [JsonProperty("ownedBy")]
    public string OwnedById 
    {
        get => _ownedById;
        init => _ownedById = value;
    }

    /// <summary>
    ///     Returns the <see cref="IProjectUser"/> if the <see cref="OwnedById"/> was specified. If the object
    ///     has not yet been fetched, it will be retrieved from storage.
    /// </summary>
    public async Task<IProjectUser> FetchOwnedBy()
    {
        // A cached owner is returned without a storage call; a null result from GetUser is not
        // cached, so the next call asks storage again.
        if (_ownedBy != null)
        {
            return _ownedBy;
        }

        if (OwnedById == null)
        {
            return null;
        }

        _ownedBy = await Storage.GetUser(OwnedById);
        return _ownedBy;
    }

    public async Task<IProjectUser> FetchUpdatedBy()
    {
        // Same lazy rule as FetchOwnedBy, written as one expression.
        return _updatedBy ??= UpdatedById != null ? await Storage.GetUser(UpdatedById) : null;
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the cached user references are dropped here; the base then marks the object
            // disposed and raises its last event.
            _ownedBy = null;
            _updatedBy = null;
        }

        base.Dispose(disposing);
    }

    internal sealed override bool OnUpdate(GalsanexEntityBase data, ICachedDataStorage storage)
    {
        var entity = (GalsanexEntity)data;
        // Computed before the fields are overwritten below; ReservedName is copied but not
        // compared, so a change to it alone counts only if the subclass reports it.
        var updatedTimeChanged = _localCreated != entity.LocalCreated
                                 || _localUpdated != entity.LocalUpdated
                                 || OwnedById != entity.OwnedById
                                 || UpdatedById != entity.UpdatedById;

        _localCreated = entity.LocalCreated;
        _localUpdated = entity.LocalUpdated;
        _reservedName = entity.ReservedName;

        if (OwnedById != entity.OwnedById)
        {
            _ownedById = entity.OwnedById;
            // Only the cache is consulted here; if it yields null, FetchOwnedBy loads the user
            // later on demand.
            _ownedBy = entity.OwnedById != null ? storage.TryGetFromCache<IProjectUser>(entity.OwnedById) : null;
        }

        if (UpdatedById != entity.UpdatedById)
        {
            _updatedById = entity.UpdatedById;
            _updatedBy = entity.UpdatedById != null ? storage.TryGetFromCache<IProjectUser>(entity.UpdatedById) : null;
        }

        // The subclass hook is called first so it runs even when the shared fields already
        // changed; || would otherwise skip it.
        return OnUpdate(entity, storage) || updatedTimeChanged;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("GalsanexData");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // Adds a separator only when the base wrote members; returning true makes ToString add a
        // space before the closing brace.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("LocalCreated = ");
        builder.Append(LocalCreated);
        builder.Append(", LocalUpdated = ");
        builder.Append(LocalUpdated);
        builder.Append(", ReservedName = ");
        builder.Append(ReservedName);
        builder.Append(", UpdatedById = ");
        builder.Append(UpdatedById);
        builder.Append(", OwnedById = ");
        builder.Append(OwnedById);
        return true;
    }

    /// <inheritdoc />
    public virtual bool Equals(GalsanexData other)
    {
        // && binds tighter than ||, so a same-reference check wins outright and otherwise every
        // field must match, including the cached user references.
        return ReferenceEquals(this, other) ||
               base.Equals(other) &&
               EqualityComparer<DateTimeOffset>.Default.Equals(_localCreated, other._localCreated) &&
               EqualityComparer<DateTimeOffset>.Default.Equals(_localUpdated, other._localUpdated) &&
               EqualityComparer<IProjectUser>.Default.Equals(_ownedBy, other._ownedBy) &&
               EqualityComparer<IProjectUser>.Default.Equals(_updatedBy, other._updatedBy) &&
               EqualityComparer<string>.Default.Equals(_ownedById, other._ownedById) &&
               EqualityComparer<string>.Default.Equals(_reservedName, other._reservedName) &&
               EqualityComparer<string>.Default.Equals(_updatedById, other._updatedById);
    }

    /// <inheritdoc />
    protected GalsanexData(GalsanexData original) : base(original)
    {
        // Copy constructor used by with expressions; cached user objects are shared with the
        // original, not cloned.
        _localCreated = original._localCreated;
        _localUpdated = original._localUpdated;
        _ownedBy = original._ownedBy;
        _updatedBy = original._updatedBy;
        _ownedById = original._ownedById;
        _reservedName = original._reservedName;
        _updatedById = original._updatedById;
    }
}
