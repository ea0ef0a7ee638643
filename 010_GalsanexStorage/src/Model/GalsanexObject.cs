using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Template;

namespace Galsanex.Storage.Model;

/// <summary>
///     Represents a base for any object that is persisted to remote storage, as well as a local cache.
/// </summary>
[PublicAPI]
public abstract record GalsanexObject : IGalsanexObject
{
    private bool _isDisposed;
    private ICachedDataStorage _storage;
    private readonly GalsanexObjectEventManager _eventManager;
    private string _objectId;
    private readonly GalsanexDataType _entityType;

    /// <summary>
    ///     Whether the <see cref="GalsanexObject"/> is active, meaning it is not disposed and all objects it depends
    ///     on (e.g <see cref="Item"/>'s that are the Parent of an Items are active, <see cref="ProjectUser"/>
    ///     on objects are active, etc) are active or have not been deleted. Only active is the <see cref="GalsanexObject"/>
    ///     will raise any events. <br />
    ///     Otherwise, the object is an immutable counterpart and any changes will not be raised via events.
    ///     You will likely not need to use this.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => !IsDisposed && Storage?.IsTracked(this) == true && AllExistingRelatedObjectsAreActive;

    /// <summary>
    /// Derived records decide which related objects must be active. IsActive also requires the
    /// object to be undisposed and tracked by Storage; a null Storage means inactive.
    /// </summary>
    internal abstract bool AllExistingRelatedObjectsAreActive { get; }
    
    /// <summary>
    ///     Adds or removes an event to be raised when <see cref="GalsanexObject"/> should be updated. This only applies
    ///     if <see cref="IsActive"/> is true.
    /// </summary>
    public event EventHandler Updated
    {
        // Handlers live in the event manager, which the copy constructor shares by reference. Copy
        // gives each copy its own manager.
        add => _eventManager.Add(value, this);
        remove => _eventManager.Remove(value, this);
    }

    /// <summary>
    ///     Whether the current <see cref="GalsanexObject"/> has been disposed
    /// </summary>
    [JsonIgnore]
    public bool IsDisposed
    {
        get => _isDisposed;
        private set => _isDisposed = value;
    }

    /// <summary>
    ///     The cache that this <see cref="GalsanexObject"/> is tied to
    /// </summary>
    [JsonIgnore]
    internal ICachedDataStorage Storage
    {
        get => _storage;
        set => _storage = value;
    }

    internal GalsanexObjectEventManager EventManager
    {
        get => _eventManager;
        init => _eventManager = value;
    }

    /// <summary>
    ///     The Id for this <see cref="GalsanexObject"/>. All values except for <see cref="Workspace"/> will be UUIDv4.
    ///     <see cref="Workspace"/> Ids will be <see cref="ProjectUser.Id"/> + '-' + <see cref="Project.Id"/>
    /// </summary>
    private string ObjectId
    {
        get => _objectId;
        set => _objectId = value;
    }

    public string Id => ObjectId;
    
    public GalsanexDataType EntityType => _entityType;

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Only the Id feeds the hash, so it stays stable across updates. Equals compares more, but
        // equal objects always share an Id.
        return Id.GetHashCode();
    }

    [Pure]
    public static T Copy<T>(T toCopy, string newId = null) where T : GalsanexObject
    // ReSharper disable once NotResolvedInText
    {
        // `with` runs the copy constructor, which shares storage and event manager with the
        // source. These initializers replace them, so the copy is untracked and does not reach the
        // source's handlers. A null newId keeps the source Id.
        var copy = (T)(((GalsanexObject)toCopy) with
        {
            ObjectId = newId ?? toCopy.Id,
            EventManager = new GalsanexObjectEventManager(),
            IsDisposed = false,
            Storage = null,
        });
        // OnCopy runs on the source with the finished copy, letting derived types adjust it.
        return (T)toCopy.OnCopy(copy);
    }
        
    [Pure]
    protected virtual GalsanexObject OnCopy(GalsanexObject copy) => copy;

    protected GalsanexObject(GalsanexDataType entityType, string id = null)
    {
        _entityType = entityType;
        // A missing Id is generated here, so every object starts with an Id.
        ObjectId = id ?? GalsanexId.New();
        _eventManager = new GalsanexObjectEventManager();
    }

    internal GalsanexObject(GalsanexEntityBase entity, ICachedDataStorage storage)
        : this(entity.EntityType, entity.Id)
    {
        // Storage is set before Update so the derived OnUpdate can read the cache. Update calls
        // the virtual OnUpdate from this base constructor, before any derived constructor body has
        // run.
        Storage = storage;
        Update(entity, storage);
    }

    /// <summary>
    ///     Disposes of the object and indicates that everything from the cache should be disposed of as well
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // A second Dispose raises no event but still clears storage and handlers below.
            if (!IsDisposed)
            {
                // Force dispose first to make sure all other logic can be run and the 
                // object is marked as inactive
                IsDisposed = true;
                // Disposal is reported through Updated, with IsActive already false.
                _eventManager.Invoke(this);
            }

            // Cleared only after the event, so handlers still see the storage.
            Storage = null;
            _eventManager.Remove(this);
        }
    }

    internal void Update(GalsanexEntityBase entity, ICachedDataStorage storage)
    {
        // An entity for another object or type is rejected, not merged.
        if (Id != entity.Id || EntityType != entity.EntityType)
        {
            throw new InvalidOperationException($"Cannot update {EntityType}:{Id} with {entity.EntityType}:{entity.Id}");
        }

        // Updates to a disposed object are dropped silently, but only after the identity check.
        if (IsDisposed)
        {
            return;
        }

        // Attaches to the storage supplying the update before OnUpdate and IsActive read it.
        Storage = storage;
        var wasUpdated = OnUpdate(entity, storage);
        if (!wasUpdated)
        {
            return;
        }

        // Changes to an inactive object are applied but raise no event. They log a debug line only
        // when handlers are registered.
        if (IsActive)
        {
            _eventManager.Invoke(this);
        }
        else if (_eventManager.HandlerCount > 0)
        {
            storage.Logger.Debug(
                $"Updated event for {EntityType} will not be raised because it is inactive");
        }
    }

    internal void SetId(string id)
    {
        // Setting the same Id is a no-op and raises nothing.
        if (id == _objectId)
        {
            return;
        }

        var previous = _objectId;
        _objectId = id;
        OnIdChanged(previous, id);
    }

    protected virtual void OnIdChanged(string previous, string id)
    {
        // By default this raises Updated without checking IsActive, unlike Update.
        _eventManager.Invoke(this);
    }

    [Pure]
    public string Serialize() => JsonConvert.SerializeObject(GetSerializationObject(), ProjectTemplate.SerializerSettings);

    [Pure]
    protected virtual object GetSerializationObject() => this;

    internal abstract bool OnUpdate(GalsanexEntityBase entity, ICachedDataStorage storage);

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("GalsanexObject");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc />
    [Pure]
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when
        // printing nests too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("IsActive = ");
        // IsActive queries Storage and related objects, so printing is more than a field dump.
        builder.Append(IsActive);
        builder.Append(", IsDisposed = ");
        builder.Append(IsDisposed);
        builder.Append(", Id = ");
        builder.Append(Id);
        builder.Append(", EntityType = ");
        builder.Append(EntityType);
        return true;
    }

    protected virtual Type EqualityContract => typeof(GalsanexObject);

    /// <inheritdoc />
    [Pure]
    [SuppressMessage("Style", "IDE0046:Convert to conditional expression", Justification = "Records")]
    public virtual bool Equals(GalsanexObject other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }
		
        if (other is null)
        {
            return false;
        }

        // The EqualityContract check keeps different record types apart. Storage and event manager
        // are compared too, so a Copy, which gets a new manager, differs from its source.
        return EqualityContract == other.EqualityContract &&
               EqualityComparer<bool>.Default.Equals(_isDisposed, other._isDisposed) &&
               EqualityComparer<ICachedDataStorage>.Default.Equals(_storage, other._storage) &&
               EqualityComparer<GalsanexObjectEventManager>.Default.Equals(_eventManager, other._eventManager) &&
               EqualityComparer<string>.Default.Equals(_objectId, other._objectId) &&
               EqualityComparer<GalsanexDataType>.Default.Equals(_entityType, other._entityType);
    }

    /// <inheritdoc />
    protected GalsanexObject(GalsanexObject original)
    {
        // Shares storage and event manager with the original. Copy replaces both.
        _isDisposed = original._isDisposed;
        _storage = original._storage;
        _eventManager = original._eventManager;
        _objectId = original._objectId;
        _entityType = original._entityType;
    }
}

/// <summary>
///     Extensions for any <see cref="GalsanexObject"/>
/// </summary>
[PublicAPI]
public static class GalsanexObjectExtensions
{
    /// <summary>
    ///     Makes an exact copy of the <see cref="GalsanexObject"/>. Allows you to indicate if a new Id should be
    ///     generated or if you should use the Id for the current object.
    /// </summary>
    /// <param name="galsanexObject">The GalsanexObject to make a copy of</param>
    /// <param name="newId">If true, a new Id will be generated using <see cref="GalsanexId"/>. If false,
    /// the current Id will be used</param>
    [Pure]
    public static T Copy<T>(this T galsanexObject, bool newId = true) where T : GalsanexObject =>
        GalsanexObject.Copy(galsanexObject, newId ? GalsanexId.New() : null);
    
    /// <summary>
    ///     Copies the <see cref="galsanexObject"/>
    /// </summary>
    /// <param name="galsanexObject"></param>
    /// <param name="newId">The new id to use for the copied object. Must not be null</param>
    [Pure]
    public static T Copy<T>(this T galsanexObject, string newId) where T : GalsanexObject
    {
        // ReSharper disable once ExplicitCallerInfoArgument
        return GalsanexObject.Copy(galsanexObject, newId);
    }

    /// <summary>
    ///     Returns true if the Id of this object has a component in storage
    /// </summary>
    [Pure]
    public static Task<bool> IdExistsInStorage(this GalsanexObject galsanexObject, IDataStorage storage)
        => storage.Exists(galsanexObject.EntityType, galsanexObject.Id);
}
