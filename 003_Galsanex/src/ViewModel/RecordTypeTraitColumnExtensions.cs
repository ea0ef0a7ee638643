using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Template;
using Galsanex.Model;

namespace Galsanex.ViewModel;

/// <summary>
/// What the column headers read from a record type trait and the template storage.
/// </summary>
public static class RecordTypeTraitColumnExtensions
{
    extension(RecordTypeTrait recordTypeTrait)
    {
        /// <summary>
        /// The record type's record-date trait is its Date column; every other trait is a Trait column.
        /// </summary>
        public RecordColumnHeaderType RecordTypeTraitType =>
            (recordTypeTrait.MetaData?.DateMetaData ?? recordTypeTrait.Trait?.MetaData?.DateMetaData)?.IsRecordDate == true
                ? RecordColumnHeaderType.Date
                : RecordColumnHeaderType.Trait;

        /// <summary>
        /// The trait path of a related column. A record type trait of this model keeps none (so it is
        /// never a RelatedTrait column; see <see cref="RecordTypeTraitType"/>).
        /// </summary>
        public IReadOnlyList<RecordTypeTrait>? RelatedTo => null;
    }

    /// <summary>
    /// The record types that place the trait.
    /// </summary>
    public static async Task<RecordType[]> RecordTypesWithTrait(this ITemplateStorage storage, Trait trait)
    {
        var recordTypeIds = (await storage.GetRecordTypeTraits(new RecordTraitQuery(trait.Id))).Select(t => t.RecordTypeId).Distinct();
        return await Task.WhenAll(recordTypeIds.Select(id => storage.LookupAsync<RecordType>(id)));
    }
}
