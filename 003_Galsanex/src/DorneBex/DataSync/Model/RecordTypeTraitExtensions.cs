using System.Collections.Generic;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Model; using Galsanex.Storage.Model;

namespace DorneBex.DataSync.Model
{
	public static partial class RecordTypeTraitExtensions
	{
		public static void SortRecordTypeTraits(this List<RecordTypeTrait> recordTypeTraits)
		{
			// CompareTo is the one of Galsanex.Storage.Model.RecordTypeTraitExtensions; List.Sort is
			// unstable, so equal items may change order.
			recordTypeTraits.Sort((t1, t2) => global::Galsanex.Storage.Model.RecordTypeTraitExtensions.CompareTo(t1, t2));
		}
	}
}
