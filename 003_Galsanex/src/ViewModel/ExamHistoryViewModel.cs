/*
 * Sorts record column headers in place: date columns come first, then headers that match a record
 * type trait, with frozen ones ahead of unfrozen ones, ordered by the trait's own comparison.
 * Headers with no matching trait go last. The traits are fetched once, before sorting, and not on
 * every comparison.
 */
using System.Linq;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Model;

namespace Galsanex.ViewModel;

public static class ExamHistoryViewModel
{
	private static async Task SortHeader(this RecordViewModel item, List<RecordDataColumnHeader> headerList)
	{
		var recordTypeTraits = (await item.GetRecordTypeTraits()).ToArray();
		headerList.Sort((header, header2) =>
		{
			if (header.Type == RecordColumnHeaderType.Date) return header2.Type == RecordColumnHeaderType.Date ? 0 : -1;
			if (header2.Type == RecordColumnHeaderType.Date) return 1;
			var h = recordTypeTraits.FirstOrDefault(t => t.TraitId == header.Key.Id);
			var h2 = recordTypeTraits.FirstOrDefault(t => t.TraitId == header2.Key.Id);
			// Headers with no matching trait sort after matched ones and rank equal among
			// themselves.
			if (h == null) return h2 == null ? 0 : 1;
			if (h2 == null) return -1;
			var frozen1 = h?.MetaData?.Frozen;
			var frozen2 = h2?.MetaData?.Frozen;
			if (frozen1 == true && frozen2 != true) return -1;
			if (frozen2 == true && frozen1 != true) return 1;
			return h!.CompareTo(h2!);
		});
	}
}
