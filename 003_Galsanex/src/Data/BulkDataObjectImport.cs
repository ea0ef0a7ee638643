/*
 * Bundles the collections of one bulk import, with their total item count and the objects whose
 * foreign keys are missing.
 */
using System.Collections.Generic;
using System.Linq;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;

namespace Galsanex.Data
{
    public sealed record BulkDataObjectImport(
        IReadOnlyCollection<RecordType> Forms,
        IReadOnlyCollection<Trait> Traits,
        IReadOnlyCollection<IReadOnlyCollection<RecordTypeTrait>> RecordTypeTraits,
        IReadOnlyCollection<MutableRecord> Records,
        IReadOnlyCollection<TemplateData> TemplateData)
    {
        public int Count
        {
            get
            {
                // Each group of record type traits counts by its members, so groups of 3 and 2 add
                // 5.
                return Forms.Count + Traits.Count + RecordTypeTraits.Sum(c => c.Count) + Records.Count + TemplateData.Count;
            }
        }

        public IReadOnlyList<GalsanexObject> MissingForeignKeys { get; init; }
    }
}
