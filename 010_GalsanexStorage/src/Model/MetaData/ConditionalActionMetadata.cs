/*
 * Holds three arrays: condition filters, then-actions and else-actions. It replaces the record's
 * default reference comparison of those arrays with a comparison of their contents. Equals and
 * GetHashCode agree with each other. Both treat a null array alike and walk the elements in order.
 * So two instances built from different arrays holding equal items compare equal and hash the
 * same.
 */
using System.Linq;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.Query;

namespace Galsanex.Storage.Model.MetaData
{
	public record ConditionalActionMetaData
	{
		public TraitFilter[] ConditionFilters { get; init; }
		public ConditionalAction[] ThenActions { get; init; }
		public ConditionalAction[] ElseActions { get; init; }

		/// <summary>
		/// Copy constructor used by with-expressions. It copies the array references, so the copy
		/// shares the same arrays as the original.
		/// </summary>
		protected ConditionalActionMetaData(ConditionalActionMetaData original)
		{
			ConditionFilters = original.ConditionFilters;
			ThenActions = original.ThenActions;
			ElseActions = original.ElseActions;
		}

		public ConditionalActionMetaData()
		{ }

		public virtual bool Equals(ConditionalActionMetaData other)
		{
			if (other is null)
			{
				return false;
			}

			if (ReferenceEquals(this, other))
			{
				return true;
			}

			return SequenceEqualOrBothNull(ConditionFilters, other?.ConditionFilters) &&
				SequenceEqualOrBothNull(ThenActions, other?.ThenActions) &&
				SequenceEqualOrBothNull(ElseActions, other?.ElseActions);
		}

		/// <summary>
		/// True when both are the same reference, including both null. Otherwise true only when
		/// neither is null and the elements match in order, so a null array never equals an empty
		/// one.
		/// </summary>
		internal static bool SequenceEqualOrBothNull<T>(T[] a, T[] b)
		{
			if (a == b)
			{
				return true;
			}

			return (!(a is null) && !(b is null) && a.SequenceEqual(b));
		}

		public override int GetHashCode()
		{
			int hashCode = 0;
			hashCode = (hashCode * 397) ^ getHashCode(ConditionFilters);
			hashCode = (hashCode * 397) ^ getHashCode(ThenActions);
			hashCode = (hashCode * 397) ^ getHashCode(ElseActions);
			return hashCode;

			// Folds each element's hash as result*397 XOR hash, with null items counting as 0. For
			// example, items hashing to 1 and 2 give (0*397^1)*397^2 = 399.
			static int getHashCode<T>(T[] obj)
			{
				if (obj == null)
				{
					return 0;
				}
				int result = 0;
				foreach (T item in obj)
				{
					result = (result * 397) ^ (item == null ? 0 : item.GetHashCode());
				}
				return result;
			}
		}
	}
}
