/*
 * Adds ReservedName to the mutable wrapper for data objects, copying it from the original on
 * construction. It extends change detection so that a different LocalUpdated value counts as a
 * change before the base comparison runs. ToString and PrintMembers follow record formatting, with
 * ReservedName appended after the base members.
 */
using System.Text;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage.Model.Mutable;

public abstract record MutableGalsanexData<T> : MutableGalsanexObject<T>
	where T : GalsanexData
{
	protected MutableGalsanexData(T original) : base(original)
	{
		ReservedName = original.ReservedName;
	}

	protected MutableGalsanexData() : base()
	{
	}

	protected override bool CompareIfChanged(T original, T currentState)
	{
		if (original.LocalUpdated != currentState.LocalUpdated)
		{
			return true;
		}

		return base.CompareIfChanged(original, currentState);
	}


	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("MutableGalsanexData");
		sb.Append(" { ");
		if (PrintMembers(sb))
		{
			sb.Append(' ');
		}

		sb.Append('}');
		return sb.ToString();
	}

	public string ReservedName { get; set; }

	protected override bool PrintMembers(StringBuilder builder)
	{
		if (base.PrintMembers(builder))
		{
			builder.Append(", ");
		}

		builder.Append("ReservedName = ");
		builder.Append(ReservedName);
		return true;
	}
}
