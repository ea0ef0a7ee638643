/*
 * Base for editable copies of immutable stored objects. It keeps the original it was built from
 * and carries an id, either copied from that original or newly generated. Subclasses supply an
 * immutable snapshot through ToImmutableObject, and change detection compares that snapshot
 * against the original. ExistInDatabase asks storage whether the id is stored. The entity type is
 * resolved once per instance from T.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.Mutable;

public abstract record MutableGalsanexObject<T> : IMutableGalsanexObject<T>
	where T : GalsanexObject
{
	protected MutableGalsanexObject(T original)
	{
		Original = original;
		Id = original.Id;
	}

	protected MutableGalsanexObject()
	{
		Id = GalsanexId.New();
	}

	/// <summary>
	/// Reports a change without comparing fields when there is no original, when the id was
	/// reassigned, or when the original is inactive. Only otherwise does it build a snapshot and
	/// compare.
	/// </summary>
	public bool GetHasChanges()
	{
		if (Original == null)
		{
			return true;
		}

		if (Original.Id != Id)
		{
			return true;
		}

		if (!(Original.IsActive))
		{
			return true;
		}

		return CompareIfChanged(Original, ToImmutableObject());
	}

	/// <summary>
	/// Record equality is checked first. If that differs, the entity forms are compared, so
	/// differences that disappear on conversion to an entity do not count as changes.
	/// </summary>
	protected virtual bool CompareIfChanged(T original, T currentState)
	{
		if (original == currentState)
		{
			return false;
		}

		var originalEntity = original.ToEntity();
		var currentStateEntity = currentState.ToEntity();
		if (originalEntity != currentStateEntity)
		{
			return true;
		}

		return false;
	}

	private readonly GalsanexDataType entityType = GalsanexDataTypeExtensions.GetDataType<T>();

	public abstract T ToImmutableObject();

	GalsanexObject IMutableGalsanexObject.ToImmutableObject() => ToImmutableObject();

	public T Original { get; protected set; }

	public string Id { get; set; }

	public GalsanexDataType EntityType => entityType;

	GalsanexObject IMutableGalsanexObject.Original => Original;

	/// <summary>
	/// An active original answers true without a lookup. Otherwise the passed storage, or failing
	/// that the original's storage, is queried. Null means no storage was available to ask.
	/// </summary>
	public async Task<bool?> ExistInDatabase(IDataStorage storage)
	{
		if (Original?.IsActive ?? false)
		{
			return true;
		}

		storage ??= Original?.Storage;
		if (storage == null)
		{
			return null;
		}

		return await storage.Exists(EntityType, Id);
	}

	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("MutableGalsanexObject");
		sb.Append(" { ");
		if (PrintMembers(sb))
		{
			sb.Append(' ');
		}

		sb.Append('}');
		return sb.ToString();
	}

	protected virtual bool PrintMembers(StringBuilder builder)
	{
		RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("Original = ");
		builder.Append(Original);
		builder.Append(", Id = ");
		builder.Append(Id);
		builder.Append(", EntityType = ");
		builder.Append(EntityType.ToString());
		return true;
	}
}
